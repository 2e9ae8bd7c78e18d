/*
 * DataSecurityIncidentNotification built from protobuf JSON for inline and endpoint incidents, its
 * user response transitions, message formatting and user name rule.
 */
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.DataSecurity.Models;
using BelneVan.Dem.Protobuf.DataSecurity;
using Action = BelneVan.Adem.Agents.DataSecurity.Models.Action;
using ConfidenceLevel = BelneVan.Adem.Agents.DataSecurity.Models.ConfidenceLevel;
using Direction = BelneVan.Adem.Agents.DataSecurity.Models.Direction;
using PeripheralType = BelneVan.Adem.Agents.DataSecurity.Models.PeripheralType;
using Product = BelneVan.Adem.Agents.DataSecurity.Models.Product;
using UserAction = BelneVan.Adem.Agents.DataSecurity.Models.UserAction;

namespace BelneVan.Adem.Agents.Tests;

/// <summary>
/// UnqualifiedUser is shown with a sample user here; the cases at the end of the class cover the
/// other shapes.
/// </summary>
public sealed class DataSecurityIncidentNotificationTests
{
    /// <summary>
    /// Template fields are spliced raw into the template object. The outer spaces on the file
    /// template and the support URL are there so the tests can check that both are trimmed.
    /// </summary>
    private const string Templates = """
        "fileNotification": " [File Name] [Action] when [Direction] [App Name] ",
        "nonFileNotification": "Data [Action] in [App Name] [Policy Name]",
        "peripheralNotification": "[Peripheral Name] [Peripheral Type] [Transfer Method]",
        "readonlyPeripheralNotification": "read-only [Peripheral Type] [Transfer Method]",
        "supportUrl": " https://support.localhost/ "
        """;

    /// <summary>
    /// Builds one full incident document. The $$ raw string keeps single braces literal, and only
    /// {{name}} interpolates. The product fragment is inserted after action. The defaults give a
    /// blocked incident whose exemption is allowed and whose feedback on block is required.
    /// </summary>
    private static string Json(string productIncident, string action = "ACTION_BLOCK", string template = Templates,
        string exemptions = "USER_ACTION_ALLOWED", string timestamp = "2025-03-01T12:00:00Z") => $$"""
        {
          "subTenantId": "sub",
          "incident": {
            "tsgId": "tsg", "id": "inc-1", "userId": "DOM\\alice", "timestamp": "{{timestamp}}",
            "profileName": "Secrets", "action": "{{action}}", {{productIncident}}
          },
          "template": { {{template}}, "exemptionRequests": "{{exemptions}}",
            "feedbackOnBlock": "USER_ACTION_REQUIRED", "feedbackOnAlert": "USER_ACTION_NONE" }
        }
        """;

    /// <summary>
    /// The filename and snippet sides carry spaces on both ends. Only the outer ends are expected
    /// to be trimmed: left " card " becomes "card " and right " end " becomes " end".
    /// </summary>
    private const string Inline = """
        "product": "PRODUCT_INLINE_DLP", "inlineDlp": { "direction": "DIRECTION_UPLOAD", "filename": " a.txt ",
          "applicationName": "Mail", "snippets": [ { "confidence": "CONFIDENCE_LEVEL_HIGH", "left": " card ", "detection": "4111", "right": " end " } ] }
        """;

    /// <summary>
    /// The peripheral argument is inserted as raw JSON, so cases can pass an empty object, a
    /// partial one or one with readonly set.
    /// </summary>
    private static string Endpoint(string policy, string filename, string direction, string peripheral) => $$"""
        "product": "PRODUCT_ENDPOINT_DLP", "endpointDlp": { "direction": "{{direction}}", "filename": "{{filename}}",
          "policyType": "{{policy}}", "peripheral": {{peripheral}} }
        """;

    /// <summary>
    /// Both statuses move to Sent because the response tests reject a feedback or exemption answer
    /// while that status is still Unsent.
    /// </summary>
    private static DataSecurityIncidentNotification Sent(DataSecurityIncidentNotification n) =>
        n with { ExemptionStatus = ExemptionStatus.Sent, FeedbackStatus = FeedbackStatus.Sent };

    [Fact]
    public async Task Inline_incident_is_read_from_protobuf_json_and_formatted()
    {
        // JsonTools' web options hand this type to FromProtobufJson through the converter.
        await using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Json(Inline)));
        // The null-forgiving operator is there because Deserialise returns a nullable result.
        var n = (await JsonTools.Deserialise<DataSecurityIncidentNotification>(stream))!;

        Assert.Equal((Product.InlineDlp, "inc-1", "tsg", "sub", "Mail", "a.txt", Direction.Upload, Action.Block),
            (n.Product, n.IncidentId, n.TsgId, n.SubTenantId, n.ApplicationName, n.Filename, n.Direction, n.Action));
        // Kind is compared on its own because DateTime equality compares ticks only. The trailing
        // Z is expected to yield a UTC value.
        Assert.Equal((new DateTime(2025, 3, 1, 12, 0, 0), DateTimeKind.Utc), (n.Timestamp, n.Timestamp.Kind));
        Assert.Equal(new DataSecuritySnippet(ConfidenceLevel.High, "card ", "4111", " end"), n.Snippets.Single());
        Assert.Equal(("https://support.localhost/", (PeripheralType?)null, (string?)null), (n.SupportUrl, n.PeripheralType, n.PolicyName));
        // FeedbackRequired follows from the BLOCK action together with feedbackOnBlock REQUIRED.
        // ExemptionAllowed follows from exemptionRequests ALLOWED.
        Assert.Equal((FeedbackStatus.Unsent, ExemptionStatus.Unsent, true, true), (n.FeedbackStatus, n.ExemptionStatus, n.FeedbackRequired, n.ExemptionAllowed));
        // Traced: [File Name] is a.txt, [Action] is "was blocked", upload gives "uploaded to",
        // [App Name] is Mail, and the template's outer spaces are trimmed.
        Assert.Equal("a.txt was blocked when uploaded to Mail", n.FormattedMessage());
        Assert.Equal("alice", n.UnqualifiedUser());

        // A single-space filename counts as blank, so the non-file template is chosen. ALERT reads
        // as "was flagged". [Policy Name] stays literal because an inline incident has no policy
        // name. feedbackOnAlert NONE gives NotAllowed.
        var alert = DataSecurityIncidentNotification.FromProtobufJson(Json(Inline.Replace(" a.txt ", " "), action: "ACTION_ALERT"));
        Assert.Equal(("Data was flagged in Mail [Policy Name]", FeedbackStatus.NotAllowed), (alert.FormattedMessage(), alert.FeedbackStatus));
        // Each parse gets its own Uuid, even from identical JSON.
        Assert.NotEqual(n.Uuid, DataSecurityIncidentNotification.FromProtobufJson(Json(Inline)).Uuid);
    }

    /// <summary>
    /// Cases: a printer under the peripheral policy fills name, type and "printed". A read-only USB
    /// device uses the read-only template with "transferred to" for upload. Data in motion with a
    /// filename uses the file template and keeps [App Name] literal. A blank filename falls back to
    /// the non-file template with profileName as the policy.
    /// </summary>
    [Theory]
    [InlineData("ENDPOINT_POLICY_TYPE_PERIPHERAL", "", "DIRECTION_DOWNLOAD", """{ "type": "PERIPHERAL_TYPE_PRINTER", "name": "HP" }""", "HP printer printed")]
    [InlineData("ENDPOINT_POLICY_TYPE_PERIPHERAL", "b.doc", "DIRECTION_UPLOAD", """{ "type": "PERIPHERAL_TYPE_USB_DEVICE", "name": "Stick", "readonly": true }""", "read-only USB device transferred to")]
    [InlineData("ENDPOINT_POLICY_TYPE_DATA_IN_MOTION", "b.doc", "DIRECTION_DOWNLOAD", """{ "type": "PERIPHERAL_TYPE_NETWORK_SHARE" }""", "b.doc was blocked when downloaded from [App Name]")]
    [InlineData("ENDPOINT_POLICY_TYPE_DATA_IN_MOTION", " ", "DIRECTION_UPLOAD", "{}", "Data was blocked in [App Name] Secrets")]
    public void Endpoint_incident_picks_its_template_and_formats_it(string policy, string filename, string direction, string peripheral, string message)
    {
        var n = DataSecurityIncidentNotification.FromProtobufJson(Json(Endpoint(policy, filename, direction, peripheral)));

        // Endpoint incidents take PolicyName from profileName and never carry an application name.
        Assert.Equal((Product.EndpointDlp, "Secrets", (string?)null), (n.Product, n.PolicyName, n.ApplicationName));
        Assert.Equal(message, n.FormattedMessage());
    }

    [Theory]
    [InlineData("no template")]
    [InlineData("blank file template")]
    [InlineData("inline without its incident")]
    [InlineData("readonly printer")]
    [InlineData("bad timestamp")]
    public void Malformed_notifications_are_rejected(string fault)
    {
        // Each fault breaks one input: the template key is renamed away, the file template is
        // whitespace only, the inline product carries an endpoint body, a printer is marked
        // read-only, or the timestamp cannot be parsed.
        var json = fault switch
        {
            "no template" => Json(Inline).Replace("\"template\"", "\"unknownTemplate\""),
            "blank file template" => Json(Inline, template: Templates.Replace(" [File Name] [Action] when [Direction] [App Name] ", "  ")),
            "inline without its incident" => Json(Endpoint("ENDPOINT_POLICY_TYPE_PERIPHERAL", "", "DIRECTION_UPLOAD", "{}").Replace("PRODUCT_ENDPOINT_DLP", "PRODUCT_INLINE_DLP")),
            "readonly printer" => Json(Endpoint("ENDPOINT_POLICY_TYPE_PERIPHERAL", "", "DIRECTION_UPLOAD", """{ "type": "PERIPHERAL_TYPE_PRINTER", "readonly": true }""")),
            _ => Json(Inline, timestamp: "yesterday"),
        };

        // ThrowsAny pins only that parsing fails, not which exception type is thrown.
        Assert.ThrowsAny<Exception>(() => DataSecurityIncidentNotification.FromProtobufJson(json));
    }

    [Fact]
    public void ApplyingUserResponse_moves_sent_statuses_on()
    {
        var sent = Sent(DataSecurityIncidentNotification.FromProtobufJson(Json(Inline)));

        // A grant needs an expiry. The expiry string is parsed as UTC and the acknowledgment moves
        // feedback to Acknowledged.
        var granted = sent.ApplyingUserResponse(new UserResponse { IncidentId = "inc-1", ExemptionGranted = true, ExemptionExpiryTimestamp = "2025-03-02T00:00:00Z", FeedbackAcknowledged = true });
        Assert.Equal((ExemptionStatus.Granted, FeedbackStatus.Acknowledged, new DateTime(2025, 3, 2, 0, 0, 0, DateTimeKind.Utc)),
            (granted.ExemptionStatus, granted.FeedbackStatus, granted.ExemptionExpiry!.Value));
        // Repeating a grant on an already granted notification is accepted without an expiry and
        // changes nothing, so the earlier expiry is kept.
        Assert.Equal(granted, granted.ApplyingUserResponse(new UserResponse { IncidentId = "inc-1", ExemptionGranted = true, FeedbackAcknowledged = true }));

        var denied = sent.ApplyingUserResponse(new UserResponse { IncidentId = "inc-1", ExemptionGranted = false, FeedbackAcknowledged = false });
        // A denial sets no expiry. An unacknowledged response leaves feedback at Sent.
        Assert.Equal((ExemptionStatus.Denied, FeedbackStatus.Sent, (DateTime?)null), (denied.ExemptionStatus, denied.FeedbackStatus, denied.ExemptionExpiry));
        // A response that carries only the incident id leaves the notification equal to the input.
        Assert.Equal(sent, sent.ApplyingUserResponse(new UserResponse { IncidentId = "inc-1" }));
    }

    [Fact]
    public void Notifications_that_differ_are_unequal_even_when_their_hash_codes_collide()
    {
        var n = DataSecurityIncidentNotification.FromProtobufJson(Json(Inline));
        // Maps each hash code to the first incident id that produced it.
        var seen = new Dictionary<int, string>(); // by hash code, the first incident id that gave it
        var id = 0;
        // Ids 1, 2, 3 and so on are tried until TryAdd fails on a repeated hash code. Hash codes
        // are 32-bit ints, so a repeat must come within 2^32 + 1 ids.
        while (seen.TryAdd((n with { IncidentId = $"{++id}" }).GetHashCode(), $"{id}"))
            ;
        // twin is the earlier id that shares the current id's hash code.
        var twin = seen[(n with { IncidentId = $"{id}" }).GetHashCode()];

        // The two copies differ only in IncidentId, so equality has to look past the matching hash
        // codes.
        Assert.NotEqual(n with { IncidentId = twin }, n with { IncidentId = $"{id}" });
    }

    [Theory]
    [InlineData("other id")]
    [InlineData("exemptions not allowed")]
    [InlineData("grant without expiry")]
    [InlineData("exemption not sent")]
    [InlineData("feedback not sent")]
    [InlineData("feedback not allowed")]
    [InlineData("denial after grant")]
    public void ApplyingUserResponse_rejects_responses_that_do_not_fit(string fault)
    {
        var inline = DataSecurityIncidentNotification.FromProtobufJson(Json(Inline));
        // Sent is applied after Action is set to Alert, so the feedback case still fails with
        // FeedbackStatus at Sent. Required exemption requests reject even a denial. A Granted
        // status rejects a later denial.
        var (n, response) = fault switch
        {
            "other id" => (Sent(inline), new UserResponse { IncidentId = "inc-2", FeedbackAcknowledged = true }),
            "exemptions not allowed" => (Sent(inline with { ExemptionRequests = UserAction.Required }), new UserResponse { IncidentId = "inc-1", ExemptionGranted = false }),
            "grant without expiry" => (Sent(inline), new UserResponse { IncidentId = "inc-1", ExemptionGranted = true }),
            "exemption not sent" => (inline, new UserResponse { IncidentId = "inc-1", ExemptionGranted = false }),
            "feedback not sent" => (inline, new UserResponse { IncidentId = "inc-1", FeedbackAcknowledged = true }),
            "feedback not allowed" => (Sent(inline with { Action = Action.Alert }), new UserResponse { IncidentId = "inc-1", FeedbackAcknowledged = true }),
            _ => (inline with { ExemptionStatus = ExemptionStatus.Granted }, new UserResponse { IncidentId = "inc-1", ExemptionGranted = false }),
        };

        Assert.ThrowsAny<Exception>(() => n.ApplyingUserResponse(response));
    }

    /// <summary>
    /// An @ suffix is dropped first, and when it is present the backslash prefix is kept. Without
    /// an @, only the first backslash segment goes: A\B\alice becomes B\alice.
    /// </summary>
    [Theory]
    [InlineData("alice@corp.example", "alice")]
    [InlineData(@"CORP\alice", "alice")]
    [InlineData(@"CORP\alice@corp.example", @"CORP\alice")]
    [InlineData(@"A\B\alice", @"B\alice")]
    [InlineData("alice", "alice")]
    public void UnqualifiedUser_drops_the_domain(string user, string expected) =>
        Assert.Equal(expected, DataSecurityIncidentNotification.UnqualifiedUser(user));
}
