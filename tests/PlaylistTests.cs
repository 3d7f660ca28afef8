/*
 * Round-trips a playlist through SavePlaylist and LoadPlaylist, and checks that a document
 * carrying a DTD is rejected on load.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;
using T7Jukebox.Models;
using T7Jukebox.Util;
using Xunit;

namespace T7Jukebox.Tests
{
    public class PlaylistTests : BankTestBase
    {
        [Fact]
        public void SavedPlaylistLoadsBack()
        {
            ObservableCollection<BGM> bgms = new ObservableCollection<BGM>
            {
                new BGM { Game = "Classic", Name = "Jungle", Path = "BGM/Classic/Jungle" },
                new BGM { Game = "Retro", Name = "Arena", Path = "BGM/Retro/Arena" },
            };
            File.WriteAllBytes("list.xml", LoadSave.SavePlaylist(bgms));

            // Only Game, Name and Path are compared, in order.
            Assert.Equal(bgms.Select(b => (b.Game, b.Name, b.Path)), LoadSave.LoadPlaylist("list.xml").Select(b => (b.Game, b.Name, b.Path)));
        }

        [Fact]
        public void PlaylistWithDtdIsRefused()
        {
            // The DTD declares an internal entity, and loading must fail rather than produce a
            // playlist.
            File.WriteAllText("list.xml", "<?xml version=\"1.0\"?><!DOCTYPE ArrayOfBGM [<!ENTITY e \"x\">]><ArrayOfBGM />");

            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => LoadSave.LoadPlaylist("list.xml"));
            // The parser's XmlException arrives wrapped in InvalidOperationException, which is why
            // Program prints inner messages too.
            Assert.IsType<XmlException>(e.InnerException);
        }
    }
}
