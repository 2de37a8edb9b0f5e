/*
 * Parses the launcher's command line into flags and values. Arguments after -- go to Game
 * unchanged. Every launcher argument except --relaunched is also kept in Own, in order, and an
 * unknown one throws ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lunar.Delivery;

namespace Lunar.Launcher
{
    internal sealed class Options
    {
        public string Source = Paths.PublicUrl;
        public bool Update;
        public bool NoLaunch;
        public bool Repair;
        public bool Uninstall;
        public bool Relaunched;
        public string Dir;
        /// <summary>
        /// 0 means no explicit scale, and the form then follows the system and window DPI.
        /// </summary>
        public float Scale;
        public readonly List<string> Own = new List<string>();
        public readonly List<string> Game = new List<string>();

        public static Options Parse(string[] args)
        {
            Options o = new Options();

            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--")
                {
                    o.Game.AddRange(args.Skip(i + 1));
                    break;
                }

                // --relaunched is the one option that is not copied into Own.
                if (a == "--relaunched") { o.Relaunched = true; continue; }

                o.Own.Add(a);
                if (a == "--update") { o.Update = true; }
                else if (a == "--no-launch") { o.NoLaunch = true; }
                else if (a == "--repair") { o.Repair = true; }
                else if (a == "--uninstall") { o.Uninstall = true; }
                else if (a.StartsWith("--dir=")) { o.Dir = a.Substring(6); }
                else if (a.StartsWith("--source=")) { o.Source = a.Substring(9); }
                else
                {
                    float s;
                    // Accepts only values strictly between 0.4 and 5, parsed in the invariant
                    // culture: --scale=1.5 works, while 0.4, 5 or 1,5 fall through to the
                    // unknown-option error.
                    if (a.StartsWith("--scale=") && float.TryParse(a.Substring(8), NumberStyles.Float,
                                      CultureInfo.InvariantCulture, out s) && s > 0.4f && s < 5f)
                    {
                        o.Scale = s;
                        continue;
                    }
                    throw new ArgumentException("Unknown option: " + a);
                }
            }

            return o;
        }
    }
}
