/*
 * Declares a contract for reporting progress text, a progress fraction and a skip offer, plus a
 * two-value outcome enum.
 */
namespace Lunar.Launcher
{
    internal interface IReport
    {
        void Status(string text);
        void Detail(string text);
        void Fraction(double f);
        void OfferSkip(string label);
    }
    internal enum Outcome { Play, Relaunch }
}
