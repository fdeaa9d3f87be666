/*
 * Drives a quiz panel through a fixed cycle for each question. BuildQuestion rebuilds the question
 * body and its option buttons, and Select records the chosen option id. The primary button
 * (OnPrimary) first checks the answer, then either moves to the next question or, after the last
 * one, switches to the result screen that BuildResult builds. The fields index, selected,
 * isChecked, score and done are shared by all of these methods, and after every change UpdateState
 * repaints the option classes, feedback, hint, primary label and progress from them. ShowAsync
 * supplies the question list and resets the state through Restart; closing is left to subscribers
 * of CloseRequested.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Renders one quiz from the API as a step-by-step flow: one question at a time with
/// an instant answer check, followed by a summary screen.
/// </summary>
public sealed class QuizView
{
    /// <summary>
    /// Length of the fade in ShowAsync and HideAsync, counted in unscaled time, so a paused or
    /// slowed time scale does not stretch it.
    /// </summary>
    private const int FadeMilliseconds = 400;

    private readonly VisualElement quiz;
    private readonly VisualElement progressFill;
    private readonly Label progressLabel;
    private readonly ScrollView scroll;
    private readonly VisualElement result;
    private readonly VisualElement footer;
    private readonly Label hint;
    private readonly Button primary;
    private readonly Label primaryLabel;

    /// <summary>
    /// Set by ShowAsync. index stays inside this list because OnPrimary only advances while IsLast
    /// is false.
    /// </summary>
    private List<QuizQuestionDto> questions;
    private int index;
    /// <summary>
    /// Id of the chosen option, or null while nothing is chosen; null keeps the primary button
    /// disabled and makes OnPrimary return early.
    /// </summary>
    private string selected;
    /// <summary>
    /// True once the current answer has been submitted; from then on the options are locked and the
    /// answer is revealed.
    /// </summary>
    private bool isChecked;
    private int score;
    /// <summary>
    /// Set only when the primary button is pressed after the last question has been checked; it
    /// makes UpdateProgress show a full bar.
    /// </summary>
    private bool done;

    private VisualElement feedback;
    private Label feedbackTitle;
    private Label feedbackText;
    private readonly List<OptionItem> options = new List<OptionItem>();

    public event System.Action CloseRequested;

    /// <summary>
    /// Depends only on the hidden class, so the quiz still counts as open during the fade-out until
    /// HideAsync adds that class.
    /// </summary>
    public bool IsOpen => !quiz.ClassListContains("quiz--hidden");

    public QuizView(VisualElement root)
    {
        quiz = root.Q("quiz");
        progressFill = root.Q("quizProgressFill");
        progressLabel = root.Q<Label>("quizProgressLabel");
        scroll = root.Q<ScrollView>("quizScroll");
        result = root.Q("quizResult");
        footer = root.Q("quizFooter");
        hint = root.Q<Label>("quizHint");

        var close = root.Q<Button>("quizCloseButton");
        close.Add(Icon("close"));
        close.clicked += () => CloseRequested?.Invoke();

        primary = root.Q<Button>("quizPrimary");
        primaryLabel = new Label();
        primary.Add(primaryLabel);
        primary.Add(Icon("arrow-right"));
        primary.clicked += OnPrimary;
    }

    public async UniTask ShowAsync(List<QuizQuestionDto> quizQuestions, System.Threading.CancellationToken ct)
    {
        questions = quizQuestions;
        Restart();

        // Unhides the quiz in the faded state and waits one frame before removing the faded class,
        // so the removal does not land in the same frame as the unhide.
        quiz.AddToClassList("quiz--faded");
        quiz.RemoveFromClassList("quiz--hidden");
        await UniTask.NextFrame(ct);
        quiz.RemoveFromClassList("quiz--faded");
        // Cancelling ct ends this wait early with an exception; by then the quiz is already
        // visible.
        await UniTask.Delay(FadeMilliseconds, true, PlayerLoopTiming.Update, ct);
    }

    public async UniTask HideAsync(System.Threading.CancellationToken ct)
    {
        quiz.AddToClassList("quiz--faded");
        // If ct is cancelled here, the hidden class is never added and IsOpen stays true.
        await UniTask.Delay(FadeMilliseconds, true, PlayerLoopTiming.Update, ct);
        quiz.AddToClassList("quiz--hidden");
    }

    private QuizQuestionDto Question => questions[index];
    private bool IsLast => index == questions.Count - 1;

    /// <summary>
    /// Also used as the handler of the result screen's restart button; BuildQuestion clears
    /// selected and isChecked.
    /// </summary>
    private void Restart()
    {
        index = 0;
        score = 0;
        done = false;
        BuildQuestion();
    }

    private void OnPrimary()
    {
        if (selected == null) return;

        // The button acts in stages: the first press scores the answer, and isChecked blocks a
        // second count, so each question adds at most one point. The next press shows the results
        // after the last question or advances to the next one.
        if (!isChecked)
        {
            isChecked = true;
            if (selected == Question.CorrectAnswer) score += 1;
            UpdateState();
        }
        else if (IsLast)
        {
            done = true;
            BuildResult();
        }
        else
        {
            index += 1;
            BuildQuestion();
        }
    }

    private void Select(string optionId)
    {
        // Answers are locked after submitting; this guard backs up the Ignore picking mode that
        // UpdateState sets.
        if (isChecked) return;
        selected = optionId;
        UpdateState();
    }

    private void BuildQuestion()
    {
        selected = null;
        isChecked = false;
        options.Clear();

        var body = new VisualElement();
        body.AddToClassList("quiz-body");

        var question = new Label(Question.Question);
        question.AddToClassList("quiz-question");
        body.Add(question);

        var list = new VisualElement();
        list.AddToClassList("quiz-options");
        body.Add(list);

        foreach (var option in Question.Options)
        {
            // Copied for each option so that each button's callback selects its own option id.
            var id = option.Id;
            var button = new Button(() => Select(id)) { focusable = false };
            button.AddToClassList("quiz-option");

            var badge = new Label(option.Id);
            badge.AddToClassList("quiz-badge");

            var text = new Label(option.Text);
            text.AddToClassList("quiz-option-text");

            var icon = Icon("check");
            icon.AddToClassList("quiz-option-icon");

            button.Add(badge);
            button.Add(text);
            button.Add(icon);
            list.Add(button);
            // options was cleared at the start, so it holds only the current question's buttons,
            // which UpdateState walks.
            options.Add(new OptionItem { Data = option, Button = button, Icon = icon });
        }

        feedback = new VisualElement();
        feedback.AddToClassList("quiz-feedback");
        feedbackTitle = new Label();
        feedbackTitle.AddToClassList("quiz-feedback-title");
        // The explanation is built now but stays hidden until UpdateState sees isChecked.
        feedbackText = new Label(Question.Explanation);
        feedbackText.AddToClassList("quiz-feedback-text");
        feedback.Add(feedbackTitle);
        feedback.Add(feedbackText);
        body.Add(feedback);

        scroll.Clear();
        scroll.Add(body);
        // Scrolls to the top so a new question does not open at the previous question's scroll
        // position.
        scroll.scrollOffset = Vector2.zero;
        SetDisplay(scroll, true);
        SetDisplay(footer, true);
        SetDisplay(result, false);
        UpdateState();
    }

    private void UpdateState()
    {
        foreach (var item in options)
        {
            var id = item.Data.Id;
            // Before the check only the selection is highlighted. After the check the correct
            // option is marked, and the chosen option is marked wrong only if it differs. Example:
            // correct B and chosen C marks B correct and C wrong; chosen B marks only B.
            var isCorrect = isChecked && id == Question.CorrectAnswer;
            var isWrong = isChecked && id == selected && !isCorrect;
            var isSelected = !isChecked && id == selected;

            item.Button.EnableInClassList("quiz-option--correct", isCorrect);
            item.Button.EnableInClassList("quiz-option--wrong", isWrong);
            item.Button.EnableInClassList("quiz-option--selected", isSelected);
            item.Button.pickingMode = isChecked ? PickingMode.Ignore : PickingMode.Position;
            item.Icon.EnableInClassList("icon--check", isCorrect);
            item.Icon.EnableInClassList("icon--close", isWrong);
            SetDisplay(item.Icon, isCorrect || isWrong);
        }

        // Chooses the feedback style and title; the feedback box itself is shown only after the
        // check.
        var correct = selected == Question.CorrectAnswer;
        SetDisplay(feedback, isChecked);
        feedback.EnableInClassList("quiz-feedback--correct", correct);
        feedbackTitle.text = correct ? "Chính xác!" : "Giải thích";
        hint.text = isChecked
            ? ""
            : selected == null ? "Chọn một đáp án để tiếp tục" : "Đã chọn đáp án " + selected;

        // The label follows the stage: one text before checking, a results text after checking the
        // last question, and a next-question text otherwise.
        primaryLabel.text = !isChecked ? "Nộp bài" : IsLast ? "Xem kết quả" : "Câu tiếp theo";
        primary.SetEnabled(selected != null);
        UpdateProgress();
    }

    private void BuildResult()
    {
        var total = questions.Count;
        result.Clear();

        var scoreBox = new VisualElement();
        scoreBox.AddToClassList("quiz-score");
        var value = new Label(score.ToString());
        value.AddToClassList("quiz-score-value");
        var outOf = new Label("/ " + total + " câu");
        outOf.AddToClassList("quiz-score-total");
        scoreBox.Add(value);
        scoreBox.Add(outOf);

        var perfect = score == total;
        // Half the questions or more counts as passing, compared as a float so odd totals round
        // up: 3 of 5 passes (3 ≥ 2.5) while 2 of 5 does not, and 2 of 4 passes.
        var passed = score >= total / 2f;
        var title = new Label(perfect ? "Xuất sắc!" : passed ? "Làm tốt lắm!" : "Cần ôn lại một chút");
        title.AddToClassList("quiz-result-title");

        var text = new Label(
            perfect ? "Bạn trả lời đúng toàn bộ câu hỏi của bài này."
            : passed ? "Bạn đã nắm được phần lớn nội dung. Xem lại mô hình 3D để củng cố những câu còn sai."
            : "Hãy quay lại xem mô hình 3D và thử làm bài lần nữa.");
        text.AddToClassList("quiz-result-text");

        var actions = new VisualElement();
        actions.AddToClassList("quiz-result-actions");

        var restart = new Button(Restart) { focusable = false };
        restart.AddToClassList("quiz-button");
        restart.AddToClassList("quiz-button--ghost");
        restart.Add(Icon("rotate-ccw"));
        restart.Add(new Label("Làm lại"));

        var close = new Button(() => CloseRequested?.Invoke()) { focusable = false };
        close.AddToClassList("quiz-button");
        close.Add(new Label("Quay lại bài học"));

        actions.Add(restart);
        actions.Add(close);

        result.Add(scoreBox);
        result.Add(title);
        result.Add(text);
        result.Add(actions);

        // Swaps the question body and footer for the result panel; Restart undoes this through
        // BuildQuestion.
        SetDisplay(scroll, false);
        SetDisplay(footer, false);
        SetDisplay(result, true);
        UpdateProgress();
    }

    private void UpdateProgress()
    {
        var total = questions.Count;
        // A checked question counts as finished. With 5 questions, index 2 and checked gives 3, so
        // the bar reads 60% while the label shows question 3 of 5.
        var complete = done ? total : index + (isChecked ? 1 : 0);
        progressFill.style.width = Length.Percent(100f * complete / total);
        progressLabel.text = done ? "Hoàn thành" : "Câu " + (index + 1) + "/" + total;
    }

    private static VisualElement Icon(string name)
    {
        // Icons ignore picking so clicks pass through them to the button they sit in.
        var icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.AddToClassList("icon");
        icon.AddToClassList("icon--" + name);
        return icon;
    }

    private static void SetDisplay(VisualElement element, bool visible)
    {
        element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Ties each option's data to its button and status icon, so UpdateState can restyle them
    /// without searching the element tree.
    /// </summary>
    private sealed class OptionItem
    {
        public QuizOptionDto Data;
        public Button Button;
        public VisualElement Icon;
    }
}
