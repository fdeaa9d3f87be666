/*
 * Checks the settings drawer's UI scale and model quality options and their persistence. Each test
 * points the persistent data path at its own temp directory, enters the lesson through the base
 * class and clicks through PanelHost. Restart resets the fixture but keeps the same directory, so
 * the values stored before it are read back by the next Enter.
 */
using System;
using System.IO;
using System.Linq;
using GltfLod;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using static Viewer.Tests.Viewer.DecoratedLesson;

namespace Viewer.Tests.Viewer
{
    public sealed class SettingsTests : DecoratedLessonTest
    {
        /// <summary>
        /// A GUID in the name keeps each test's prefs file apart. The "N" format gives 32 hex
        /// digits with no hyphens.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "viewer-settings-" + Guid.NewGuid().ToString("N"));

        public SettingsTests() => Application.SetPersistentDataPath(dir);

        /// <summary>
        /// The data path is set again after Fresh, so the restarted scene reads the file that the
        /// first scene wrote.
        /// </summary>
        void Restart() { Fresh(); Application.SetPersistentDataPath(dir); }

        /// <summary>
        /// Buttons are found by their visible label, and Single fails when there is no match or
        /// more than one.
        /// </summary>
        static Button Option(ViewerScene s, string list, string text) => s.Q(list).Children().OfType<Button>().Single(b => b.text == text);
        /// <summary>
        /// An option counts as chosen only when it has the active class; the assertions below
        /// expect one active option per list.
        /// </summary>
        static bool Active(ViewerScene s, string list, string text) => Option(s, list, text).ClassListContains("scale-option--active");
        static bool Open(ViewerScene s) => s.Q("settingsDrawer").ClassListContains("settings-drawer--open");

        [Fact] // UI size and model quality picked in the drawer apply at once and come back after a restart (PlayerPrefs file)
        public void ChoicesApplyAndPersist()
        {
            var s = Enter(server);
            // Defaults with nothing stored: scale 1.15 and High quality.
            Assert.Equal((1.15f, LodQuality.High), (s.Document.panelSettings.scale, s.Loader.LodQuality));
            Assert.True(Active(s, "scaleOptions", "115%") && Active(s, "qualityOptions", "Cao"));
            Assert.True(PanelHost.Click(s.Q("settingsButton")));
            Assert.True(Open(s) && s.Q("settingsButton").ClassListContains("icon-button--active"));
            Assert.True(PanelHost.Click(Option(s, "scaleOptions", "130%")));
            Assert.True(PanelHost.Click(Option(s, "qualityOptions", "Thấp")));
            // The quality change reaches both the scene's loader and the loader on the decor model
            // that is already loaded.
            Assert.Equal((1.3f, LodQuality.Low, LodQuality.Low), (s.Document.panelSettings.scale, s.Loader.LodQuality, Item(s, "DecorModel 101").GetComponent<RuntimeModelLoader>().LodQuality));
            Assert.False(Active(s, "scaleOptions", "115%"));
            Assert.True(PanelHost.Click(s.Q("settingsCloseButton")));
            Assert.False(Open(s));

            Restart();
            s = Enter(server);
            Assert.Equal((1.3f, LodQuality.Low), (s.Document.panelSettings.scale, s.Loader.LodQuality));
            Assert.True(Active(s, "scaleOptions", "130%") && Active(s, "qualityOptions", "Thấp"));
            UnityEngine.Object.Destroy(s.UI);
            PlayerLoopHost.Step();
            // Destroying the UI object and running a frame brings the shared panel scale back to
            // 1.
            Assert.Equal(1f, s.Document.panelSettings.scale);
        }

        [Fact] // a stored quality the enum does not know falls back to High; Esc closes the open drawer
        public void UnknownStoredQualityFallsBackAndEscCloses()
        {
            // 7 is outside LodQuality, and it is written before Enter so the scene reads it at
            // startup.
            PlayerPrefs.SetInt("settings.lodQuality", 7);
            var s = Enter(server);
            Assert.Equal(LodQuality.High, s.Loader.LodQuality);
            Assert.True(Active(s, "qualityOptions", "Cao"));
            Assert.True(PanelHost.Click(s.Q("settingsButton")));
            // Only Escape is pressed after the drawer opens, so this step alone must close it.
            Press(Key.Escape);
            Assert.False(Open(s));
        }
    }
}
