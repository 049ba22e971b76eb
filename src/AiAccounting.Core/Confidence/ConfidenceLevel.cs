/*
 * Three confidence grades, High, Medium and Low, valued 0 to 2 in that order.
 */
namespace AiAccounting.Core.Confidence;

public enum ConfidenceLevel
{
    High,
    Medium,
    Low
}
