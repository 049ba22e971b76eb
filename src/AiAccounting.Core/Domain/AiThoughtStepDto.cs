/*
 * Records one step of the AI's reasoning trace: the phase, the tool it called, its thought and
 * observation, and the token counts spent on that step.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using AiAccounting.Core.Accounting;
using AiAccounting.Core.Confidence;

namespace AiAccounting.Core.Domain;

public sealed class AiThoughtStepDto
{
    public int Step { get; set; }
    public string PhaseTitle { get; set; } = string.Empty;
    public string ToolCalled { get; set; } = string.Empty;
    public string Thought { get; set; } = string.Empty;
    public string Observation { get; set; } = string.Empty;
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
    public int ThinkingTokens { get; set; }
    /// <summary>
    /// The sum of the three counts is computed on each read, so it can never drift from them.
    /// </summary>
    public int TotalTokens => PromptTokens + CompletionTokens + ThinkingTokens;
}
