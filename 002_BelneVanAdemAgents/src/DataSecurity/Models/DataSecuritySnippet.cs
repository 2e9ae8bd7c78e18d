/*
 * Holds one detection from a data-security snippet: the matched text, the context before and after
 * it, and a confidence level. The JSON constructor trims the context, and ToString prints the
 * members in the usual record layout.
 */
using System.Text;
using System.Text.Json.Serialization;

namespace BelneVan.Adem.Agents.DataSecurity.Models;

public sealed record DataSecuritySnippet
{
    [JsonConstructor]
    public DataSecuritySnippet(ConfidenceLevel confidenceLevel, string left, string detection, string right)
    {
        ConfidenceLevel = confidenceLevel;
        // TrimStart and TrimEnd remove only the outer whitespace of the context, so the text next
        // to the detection keeps its spacing. Left and right must not be null, because calling
        // TrimStart or TrimEnd on null throws.
        Left = left.TrimStart();
        Detection = detection;
        Right = right.TrimEnd();
    }

    /// <summary>
    /// Gets a value indicative of the confidence that the data security detection is a true positive.
    /// </summary>
    public ConfidenceLevel ConfidenceLevel { get; init; }

    /// <summary>
    /// Gets an ellipsized string of text that appears just before the detection in the captured snippet. 
    /// </summary>
    public string Left { get; init; }

    /// <summary>
    /// Gets the text of the data item that triggered the incident.
    /// </summary>
    public string Detection { get; init; }

    /// <summary>
    /// Gets an ellipsized string of text that appears just after the detection in the captured snippet. 
    /// </summary>
    public string Right { get; init; }

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("DataSecuritySnippet");
        builder.Append(" { ");
        // PrintMembers writes "Name = value" pairs and returns true only if it wrote any, so the
        // space before the closing brace appears only then, giving "DataSecuritySnippet {
        // ConfidenceLevel = ..., Left = ... }".
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }
}
