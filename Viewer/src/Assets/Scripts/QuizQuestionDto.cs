using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// One quiz question from the API: its options, the id of the correct option and an explanation.
/// </summary>
public sealed class QuizQuestionDto
{
    [JsonProperty("question")] public string Question { get; set; }

    [JsonProperty("options")] public List<QuizOptionDto> Options { get; set; }

    /// <summary>Id of the correct option.</summary>
    [JsonProperty("correctAnswer")] public string CorrectAnswer { get; set; }

    /// <summary>
    /// Shown after the answer is checked, whether it was right or wrong.
    /// </summary>
    [JsonProperty("explanation")] public string Explanation { get; set; }
}

/// <summary>One answer option: a short id shown as its badge ("A", "B"...) and its text.</summary>
public sealed class QuizOptionDto
{
    /// <summary>
    /// Matched against CorrectAnswer by string equality, so ids should be unique within one
    /// question.
    /// </summary>
    [JsonProperty("id")] public string Id { get; set; }

    [JsonProperty("text")] public string Text { get; set; }
}
