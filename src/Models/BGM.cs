/*
 * Serializable music choice with a source game, a display name and an extension-less Path; Default
 * is one shared instance that means no change.
 */
using System;

namespace T7Jukebox.Models
{
    [Serializable()]
    public class BGM
    {
        public string Game { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }

        public static BGM Default = new BGM() { Game = "Default", Name = "Default", Path = "Default" };
    }
}
