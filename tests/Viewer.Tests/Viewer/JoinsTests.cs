/*
 * Exercises lesson overlays once a lesson is entered through Enter: the quiz panel opened from the
 * toolbar, and the annotation chips laid over the 3D model. The quiz test walks a two-question
 * quiz through its primary button, whose role moves from check to next to result as the quiz
 * advances. After each tap it reads the progress, hint and option classes. The chip test reads
 * chip positions from their inline left/top styles and compares them with world points projected
 * by Panel, before and after 30 frames of animation.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static Viewer.Tests.Viewer.DecoratedLesson;

namespace Viewer.Tests.Viewer
{
    public sealed class JoinsTests : DecoratedLessonTest
    {
        /// <summary>
        /// Finds an answer button by its label text, e.g. "A"; Single fails the test if that letter
        /// is missing or repeated.
        /// </summary>
        static Button Option(ViewerScene s, string id) => All(s.Q("quizScroll")).OfType<Button>().Single(b => b.Q<Label>().text == id);
        static string Text(ViewerScene s, string name) => s.Q<Label>(name).text;
        /// <summary>
        /// Wraps Click in an assertion so a tap that hits nothing fails at once rather than at a
        /// later check.
        /// </summary>
        static void Tap(VisualElement e) => Assert.True(PanelHost.Click(e));

        [Fact] // issue 5: the toolbar's quiz button (ListChecks icon) runs the lesson's quiz: answer, check, next, result, restart, close
        public void QuizRunsToResultAndCloses()
        {
            var s = Enter(server);
            var quiz = s.Q("quiz");
            Assert.Equal(LineIcon.Shape.ListChecks, s.Q("quizButton").Children().OfType<LineIcon>().Single().Kind);
            Tap(s.Q("quizButton"));
            Assert.False(quiz.ClassListContains("quiz--hidden"));
            Assert.Equal(("Câu 1/2", "Chọn một đáp án để tiếp tục"), (Text(s, "quizProgressLabel"), Text(s, "quizHint")));
            // The primary button stays disabled until an option is picked.
            Assert.False(s.Q("quizPrimary").enabledSelf);
            Tap(Option(s, "A"));
            Assert.Equal("Đã chọn đáp án A", Text(s, "quizHint"));
            Tap(s.Q("quizPrimary"));
            Assert.True(Option(s, "A").ClassListContains("quiz-option--correct"));
            // Checking question 1 of 2 fills the bar to 1/2 = 50%.
            Assert.Equal(Length.Percent(50), s.Q("quizProgressFill").style.width.value);
            Tap(s.Q("quizPrimary"));
            Assert.Equal("Câu 2/2", Text(s, "quizProgressLabel"));
            Tap(Option(s, "A"));
            Tap(s.Q("quizPrimary"));
            // A wrong pick marks both the chosen option and the right one.
            Assert.True(Option(s, "A").ClassListContains("quiz-option--wrong") && Option(s, "B").ClassListContains("quiz-option--correct"));
            Assert.Equal("Xem kết quả", s.Q("quizPrimary").Q<Label>().text);
            Tap(s.Q("quizPrimary"));
            Assert.Equal(new[] { "1", "/ 2 câu", "Làm tốt lắm!" }, All(s.Q("quizResult")).OfType<Label>().Take(3).Select(l => l.text));
            Assert.Equal("Hoàn thành", Text(s, "quizProgressLabel"));
            var buttons = All(s.Q("quizResult")).OfType<Button>().ToArray();
            // The first result button restarts: the quiz returns to question 1 and the result
            // panel is hidden again.
            Tap(buttons[0]);
            Assert.Equal(("Câu 1/2", DisplayStyle.None), (Text(s, "quizProgressLabel"), s.Q("quizResult").style.display.value));
            Tap(s.Q("quizCloseButton"));
            Assert.True(quiz.ClassListContains("quiz--faded"));
            // Closing fades first and hides only afterwards, so the wait allows up to 2 s.
            Assert.True(PlayerLoopHost.RunUntil(() => quiz.ClassListContains("quiz--hidden"), 2f));
        }

        [Fact] // issue 5: a lesson without quiz questions leaves the quiz button inert
        public void QuizButtonIgnoredWithoutQuestions()
        {
            var space = Space();
            // Removing the quiz key leaves a lesson with no questions.
            space.Remove("quiz");
            server.Add("spaces/4961", space.ToString());
            var s = Enter(server);
            Tap(s.Q("quizButton"));
            Frames();
            Assert.True(s.Q("quiz").ClassListContains("quiz--hidden"));
        }

        [Fact] // issue 5: chips follow their node as the model animates (or stay if not following), fixed ones stay, unknown nodes hide; a click selects
        public void AnnotationChipsFollowModelAndClickSelects()
        {
            var s = Enter(server);
            var chips = s.Q("annotationLayer").Children().OfType<Label>().ToDictionary(l => l.text);
            Assert.Equal(new[] { "Thân", "Cột", "Nước", "Mất" }, chips.Keys);
            // Chip position in panel space, read from its inline left and top.
            Vector2 At(Label chip) => new(chip.style.left.value.value, chip.style.top.value.value);
            var hull = s.Loader.FindNode(0, "");
            Frames();
            var mast = At(chips["Cột"]);
            var water = At(chips["Nước"]);
            // The water chip is pinned to a fixed world point, so it is compared with that point's
            // projection.
            Near(Panel(s, new Vector3(-1, -1, 0)), water, 0.5f);
            Assert.Equal(Panel(s, s.Loader.FindNode(1, "Mast").position + new Vector3(-0.5f, 0, 0)).x, mast.x, 0.5f);
            Assert.True(chips["Mất"].ClassListContains("annotation-chip--hidden"));
            var y = hull.position.y;
            Frames(30);
            Assert.InRange(y - hull.position.y, 0.4f, 0.6f);
            Near(Panel(s, hull.position + Vector3.up), At(chips["Thân"]), 3f); // drawn from the previous frame's pose
            // Both chips keep exactly their earlier positions although the hull moved over the 30
            // frames.
            Assert.Equal((mast, water), (At(chips["Cột"]), At(chips["Nước"])));
            Tap(chips["Cột"]);
            Assert.True(chips["Cột"].ClassListContains("annotation-chip--selected"));
            Assert.True(chips["Thân"].ClassListContains("annotation-chip--dimmed") && !chips["Cột"].ClassListContains("annotation-chip--dimmed"));
        }
    }
}
