/*
 * Checks drawing mode. The constructor enters a fresh lesson, opens the draw toolbar and turns the
 * pen on, so each test starts with the pen active. Stroke draws with panel pointer events, and
 * Strokes counts the "draw-stroke" children of the draw layer. The tests cover the frozen scene,
 * undo/redo/clear from the toolbar and from shortcuts, the colour and width popovers, and leaving
 * with Esc or turning the pen off.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using static Viewer.Tests.Viewer.DecoratedLesson;

namespace Viewer.Tests.Viewer
{
    public sealed class DrawingTests : DecoratedLessonTest
    {
        readonly ViewerScene s;

        public DrawingTests()
        {
            s = Enter(server);
            Assert.True(PanelHost.Click(s.Q("drawButton")));
            Assert.True(PanelHost.Click(s.Q("drawPenButton")));
        }

        int Strokes => s.Q("drawLayer").Children().Count(c => c.ClassListContains("draw-stroke"));
        bool Enabled(string button) => s.Q(button).enabledSelf;
        void Tap(string button) => Assert.True(PanelHost.Click(s.Q(button)));

        /// <summary>
        /// Presses at x 400, makes ten moves from 410 to 500 in steps of 10, then releases at 500,
        /// all at height y. Different y values keep strokes apart.
        /// </summary>
        static void Stroke(float y)
        {
            PanelHost.PointerDown(new Vector2(400, y));
            for (int x = 410; x <= 500; x += 10) PanelHost.PointerMove(new Vector2(x, y));
            PanelHost.PointerUp(new Vector2(500, y));
        }

        [Fact] // the draw button opens drawing; the pen freezes the scene; strokes undo/redo/clear from the bar; Esc leaves and unfreezes
        public void PenStrokesUndoRedoClearAndEscLeaves()
        {
            Assert.True(s.Q("viewer").ClassListContains("viewer--drawing"));
            // While the pen is on, the orbit camera is off and the model's animations are paused.
            Assert.True(!s.Orbit.enabled && s.Loader.Animations.Paused);
            Stroke(300);
            Stroke(400);
            Assert.Equal(2, Strokes);
            // After two strokes, undo and clear are enabled, and redo stays disabled until
            // something is undone.
            Assert.Equal((true, false, true), (Enabled("drawUndoButton"), Enabled("drawRedoButton"), Enabled("drawClearButton")));
            Tap("drawUndoButton");
            Assert.Equal((1, true), (Strokes, Enabled("drawRedoButton")));
            Tap("drawRedoButton");
            // Clear can itself be undone: the counts go from 1 after undo, to 2 after redo, to 0
            // after clear, and back to 2 after undoing the clear.
            Tap("drawClearButton");
            Assert.Equal((0, false), (Strokes, Enabled("drawClearButton")));
            Tap("drawUndoButton");
            Assert.Equal(2, Strokes);
            // Undoing to one stroke and then drawing a new one gives two strokes and disables
            // redo, so a new stroke drops the redo history.
            Tap("drawUndoButton");
            Stroke(500);
            Assert.Equal((2, false), (Strokes, Enabled("drawRedoButton")));
            Press(Key.Escape);
            Assert.False(s.Q("viewer").ClassListContains("viewer--drawing"));
            Assert.True(s.Q("drawToolbar").ClassListContains("draw-toolbar--hidden"));
            Assert.True(s.Orbit.enabled && !s.Loader.Animations.Paused);
        }

        [Fact] // popovers: each colour and width is picked by pressing the mouse on its own cell, which closes the popover
        public void ColourAndWidthArePickedOnTheirOwnCells()
        {
            // Converts an option's centre from panel units to screen pixels by multiplying by the
            // panel scale and flipping y, then presses and releases there.
            void Pick(string popover, int index)
            {
                Tap(popover == "drawColors" ? "drawColorButton" : "drawWidthButton");
                var option = s.Q(popover).Children().ElementAt(index);
                var cell = option.worldBound.center * s.Document.panelSettings.scale;
                PanelHost.PointerDown(new Vector2(cell.x, Screen.height - cell.y));
                PanelHost.PointerUp(new Vector2(cell.x, Screen.height - cell.y));
                Assert.True(option.ClassListContains("draw-option--selected"), $"{popover} {index}");
                Assert.True(s.Q(popover).ClassListContains("draw-popover--hidden"));
            }
            Pick("drawColors", 1);
            Pick("drawColors", 5);
            Pick("drawWidths", 1);
        }

        [Fact] // shortcuts: Ctrl+Z undoes, Ctrl+Shift+Z and Ctrl+Y redo, Cmd counts as Ctrl, a bare Z does nothing; pen off wipes the drawing
        public void ShortcutsAndPenOff()
        {
            Stroke(300);
            Stroke(400);
            // A bare Z with no modifier leaves both strokes in place.
            Press(Key.Z);
            Assert.Equal(2, Strokes);
            // Ctrl+Z and Cmd+Z each undo one stroke, taking two strokes to none.
            Press(Key.Z, Key.LeftCtrl);
            Press(Key.Z, Key.LeftMeta);
            Assert.Equal(0, Strokes);
            Press(Key.Z, Key.LeftCtrl, Key.LeftShift);
            Press(Key.Y, Key.LeftCtrl);
            Assert.Equal(2, Strokes);
            // Turning the pen off wipes the strokes and the undo and redo history, gives the orbit
            // back, and stops later strokes from drawing.
            Tap("drawPenButton");
            Assert.Equal((0, false, false), (Strokes, Enabled("drawUndoButton"), Enabled("drawRedoButton")));
            Assert.True(s.Orbit.enabled);
            Stroke(300);
            Assert.Equal(0, Strokes);
        }
    }
}
