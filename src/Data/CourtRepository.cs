/*
 * Holds two court settings: the days until court and whether outcomes may be revealed. They start
 * at 7 and true, and Load overwrites them from the Settings element's attributes. Each value is
 * replaced only when its attribute parses, so a missing or malformed attribute, a missing Settings
 * element, or a logged load failure keeps the earlier value.
 */
using System;
using System.Xml.Linq;
using PatrolSuite.Core;

namespace PatrolSuite.Data
{
    public sealed class CourtRepository
    {
        private readonly string _path;

        public int DefaultDaysUntilCourt { get; private set; }
        public bool AllowRevealOutcome { get; private set; }

        public CourtRepository(string path)
        {
            _path = path;
            DefaultDaysUntilCourt = 7;
            AllowRevealOutcome = true;
        }

        public void Load()
        {
            try
            {
                XDocument doc = XDocument.Load(_path);
                XElement settings = doc.Root.Element("Settings");
                if (settings != null)
                {
                    int days;
                    // The string cast gives null for a missing attribute, and TryParse returns
                    // false on null, so the default stays.
                    if (int.TryParse((string)settings.Attribute("defaultDaysUntilCourt"), out days))
                    {
                        DefaultDaysUntilCourt = days;
                    }

                    bool reveal;
                    if (bool.TryParse((string)settings.Attribute("allowRevealOutcome"), out reveal))
                    {
                        AllowRevealOutcome = reveal;
                    }
                }
                Logger.Info("Loaded court settings.");
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to load court XML.", ex);
            }
        }
    }
}
