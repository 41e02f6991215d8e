/*
 * Checks transcript question handling and prompt building. Questions are detected by a question
 * mark, a lead phrase or the first word. Streamed fragments are merged into one question, and a
 * gate decides when a question is worth submitting. The prompt builder classifies the question's
 * style, picks resume and job lines that share its words within line and character budgets, and
 * packs everything into a system and user message pair.
 */
using DalbeVik.Windows.Services.Brain;
using DalbeVik.Windows.Utils;

namespace DalbeVik.Windows.Tests;

public sealed class QuestionAndPromptTests
{
    [Theory]
    [InlineData("So, your last role?", true)]
    [InlineData("Tell me about your team", true)]
    [InlineData("is it   distributed", true)]
    [InlineData("island hopping is fun", false)]
    [InlineData("I built the billing system", false)]
    [InlineData("   ", false)]
    public void LooksLikeQuestion_ByMarkPrefixOrFirstWord(string text, bool expected)
    {
        Assert.Equal(expected, QuestionUtils.LooksLikeQuestion(text));
    }

    [Fact]
    public void BuildQuestionFromFragments_DropsAdjacentRepeatsAndCollapsesALeadingCycle()
    {
        // "What is" and "what is!" count as a repeat despite case and punctuation, so only the
        // first is kept. The blank fragment is dropped and inner runs of spaces collapse to one.
        Assert.Equal("What is your experience? with Go",
            QuestionUtils.BuildQuestionFromFragments(new[] { "What is", "what is!", "  ", "your  experience?", "with Go" }));
        // The opening pair "Tell me", "about yourself" comes back right away, so the second copy
        // of the cycle is dropped.
        Assert.Equal("Tell me about yourself and why us",
            QuestionUtils.BuildQuestionFromFragments(new[] { "Tell me", "about yourself", "tell me", "About yourself.", "and why us" }));
        // A repeat that is neither adjacent nor part of a leading cycle is kept.
        Assert.Equal("A B A", QuestionUtils.BuildQuestionFromFragments(new[] { "A", "B", "A" }));
    }

    [Fact]
    public void ShouldSubmitQuestion_NeedsEnoughWordsAndSomethingNew()
    {
        // Five words meet the minimum of 4 and differ from the previous question. Three words fall
        // short. A repeat that differs only in case and punctuation is refused.
        Assert.True(QuestionUtils.ShouldSubmitQuestion("Why do you want this job?", 4, "What is your name?"));
        Assert.False(QuestionUtils.ShouldSubmitQuestion("Why this job?", 4, null));
        Assert.False(QuestionUtils.ShouldSubmitQuestion("why do you want THIS job", 4, "Why do you want this job?"));
        Assert.False(QuestionUtils.ShouldSubmitQuestion(" ", 0, null));
    }

    [Theory]
    [InlineData("Tell me about a time you designed a scalable API", "behavioral")]
    [InlineData("How would you improve latency and throughput of the database?", "technical")]
    [InlineData("How did you handle a conflict with a stakeholder?", "behavioral")]
    [InlineData("Why do you want to join us?", "general")]
    public void ClassifyQuestionStyle_WeighsBehaviouralAgainstTechnicalCues(string question, string expected)
    {
        Assert.Equal(expected, InterviewPromptBuilder.ClassifyQuestionStyle(question));
    }

    [Fact]
    public void ExtractRelevantResumeContext_KeepsMatchingLinesInOrderWithinTheBudget()
    {
        var resume = "Summary\n- Built Kafka pipelines\n• Gardening\n- Tuned Postgres indexes for Kafka consumers\n----";

        // Kept lines stay in resume order and are re-bulleted with "- " whatever their original
        // marker; the unrelated bullet and the dash rule are left out.
        Assert.Equal("- Summary\n- Built Kafka pipelines\n- Tuned Postgres indexes for Kafka consumers",
            InterviewPromptBuilder.ExtractRelevantResumeContext("How did you use Kafka?", resume));
        // The first two lines take 33 characters, and the third would pass 40, so the omission
        // marker goes in its place. The marker itself is not counted against the budget.
        Assert.Equal("- Summary\n- Built Kafka pipelines\n- [Additional details omitted for brevity]",
            InterviewPromptBuilder.ExtractRelevantResumeContext("How did you use Kafka?", resume, maxChars: 40));
        // A budget smaller than the first line cuts it hard to 6 characters, with no marker.
        Assert.Equal("- Summ", InterviewPromptBuilder.ExtractRelevantResumeContext("Kafka?", resume, maxChars: 6));
        // With no matching words, lines are taken from the top up to maxLines.
        Assert.Equal("- Built Kafka pipelines\n- Planted trees",
            InterviewPromptBuilder.ExtractRelevantResumeContext("Anything?", "Built Kafka pipelines\nPlanted trees\nRan", maxLines: 2));
        // Text made only of bullet marks counts as empty and gives the placeholder.
        Assert.Equal("[No job description context provided]", InterviewPromptBuilder.ExtractRelevantJobContext("Why?", " - • "));
    }

    [Fact]
    public void BuildMessages_CarriesThePromptQuestionStyleAndContext()
    {
        var messages = InterviewPromptBuilder.BuildMessages(
            "  Tell me about a time you led a team ", "Led a team of 5", "", " Be brief. ", "Deep-Technical");

        // The system message is the trimmed custom prompt. The user message carries the trimmed
        // question, the detected style, the answer style normalised to deep_technical, the resume
        // evidence and the job placeholder for empty job text.
        Assert.Equal(new[] { "system", "user" }, messages.Select(m => m["role"]));
        Assert.Equal("Be brief.", messages[0]["content"]);
        var user = messages[1]["content"];
        Assert.StartsWith("Interview question:\nTell me about a time you led a team\n\nQuestion style hint:\nbehavioral\n\nAnswer style setting:\ndeep_technical", user);
        Assert.Contains("Relevant resume evidence:\n- Led a team of 5\n", user);
        Assert.Contains("[No job description context provided]", user);
        Assert.Contains("- Use mini-STAR flow", user);
        Assert.Contains("- Use 5 to 8 concise bullets", user);
    }
}
