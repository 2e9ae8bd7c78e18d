/*
 * Turns an incident notification, received as a protobuf message or as its JSON form, into an
 * immutable record that uses local enums and a parsed timestamp, then tracks the user's feedback
 * and exemption exchange and renders the message text. FromProtobufJson parses JSON into the
 * protobuf type and passes it to FromProtobuf, which validates the message, maps each protobuf
 * enum to the local enum member of the same name, picks one template and sets starting statuses of
 * Unsent or NotAllowed. ApplyingUserResponse returns copies with advanced statuses when a response
 * for the same incident arrives. FormattedMessage fills the template's bracketed placeholders from
 * the record's fields. Equality and hashing cover every stored field, with snippets included
 * element by element.
 */
using Google.Protobuf;
using BelneVan.Dem.Protobuf.DataSecurity;
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

// ReSharper disable once CheckNamespace
namespace BelneVan.Adem.Agents.DataSecurity.Models;

/// <summary>
/// This record is identical to the protobuf 'Incident' class, but with proper
/// enums instead of int32 properties, and the 'timestamp' replaced with an actual
/// C# DateTime.
/// </summary>
public record DataSecurityIncidentNotification
{
    public string SubTenantId { get; init; }
    /// <summary>
    /// FromProtobuf assigns a fresh GUID on every call, so converting the same message twice gives
    /// two records that differ here.
    /// </summary>
    public string Uuid { get; init; }
    public string TsgId { get; init; }
    public Product Product { get; init; }
    public string Title { get; init; }
    public Disposition Disposition { get; init; }
    public string IncidentId { get; init; }
    /// <summary>
    /// Parsed with the invariant culture and RoundtripKind, so Kind follows the text: a trailing Z
    /// gives Utc, an offset gives Local converted time, and neither gives Unspecified.
    /// </summary>
    public DateTime Timestamp { get; init; }

    public string UserId { get; init; }
    public string? ApplicationName { get; init; }
    public string Filename { get; init; }
    public Direction Direction { get; init; }
    public Action Action { get; init; }
    /// <summary>
    /// Built from the product's sub-message with null entries dropped; GetHashCode enumerates it,
    /// so it must be non-null.
    /// </summary>
    public DataSecuritySnippet[] Snippets { get; init; }
    public string? PolicyName { get; init; }
    public string? PeripheralName { get; init; }
    /// <summary>
    /// Both peripheral values stay null for inline incidents and for endpoint incidents whose
    /// peripheral sub-message reports not initialized.
    /// </summary>
    public PeripheralType? PeripheralType { get; init; }
    public EndpointPolicyType? PolicyType { get; init; }
    public string SupportUrl { get; init; }
    public string Template { get; init; }

    /// <summary>
    /// Only Allowed enables exemption requests here; a Required setting does not, unlike the
    /// feedback settings.
    /// </summary>
    public UserAction ExemptionRequests { get; init; }
    public UserAction FeedbackOnBlock { get; init; }
    public UserAction FeedbackOnAlert { get; init; }

    /// <summary>
    /// FromProtobuf always starts this at null, and ApplyingUserResponse never changes it.
    /// </summary>
    public string? Feedback { get; init; }
    /// <summary>
    /// Starts as Unsent when the action's feedback setting permits feedback, otherwise as
    /// NotAllowed; ApplyingUserResponse only ever moves Sent to Acknowledged.
    /// </summary>
    public FeedbackStatus FeedbackStatus { get; init; }

    public ExemptionStatus ExemptionStatus { get; init; }
    /// <summary>
    /// Null at creation; a response that carries a timestamp replaces it, and one without a
    /// timestamp keeps it, including a denial.
    /// </summary>
    public DateTime? ExemptionExpiry { get; init; }

    /// <summary>
    /// These flags are derived from stored settings, so they are kept out of JSON and recomputed
    /// after deserialization.
    /// </summary>
    [JsonIgnore]
    public bool FeedbackAllowed => IsFeedbackAllowed(Action, FeedbackOnAlert, FeedbackOnBlock);

    [JsonIgnore]
    public bool FeedbackRequired => IsFeedbackRequired(Action, FeedbackOnAlert, FeedbackOnBlock);

    [JsonIgnore]
    public bool ExemptionAllowed => AreExemptionsAllowed(ExemptionRequests);

    /// <summary>
    /// The setting that matches the action decides: Alert reads feedbackOnAlert, Block reads
    /// feedbackOnBlock, and any other action is never allowed feedback. Example: Block with
    /// feedbackOnAlert Required and feedbackOnBlock Allowed gives true here but false from
    /// IsFeedbackRequired.
    /// </summary>
    public static bool IsFeedbackAllowed(Action action, UserAction feedbackOnAlert, UserAction feedbackOnBlock) => action switch
    {
        Action.Alert => feedbackOnAlert is UserAction.Required or UserAction.Allowed,
        Action.Block => feedbackOnBlock is UserAction.Required or UserAction.Allowed,
        _ => false
    };

    /// <summary>
    /// Uses the same action-to-setting choice as IsFeedbackAllowed, but only Required counts, so
    /// whenever this returns true IsFeedbackAllowed is also true.
    /// </summary>
    public static bool IsFeedbackRequired(Action action, UserAction feedbackOnAlert, UserAction feedbackOnBlock) => action switch
    {
        Action.Alert => feedbackOnAlert is UserAction.Required,
        Action.Block => feedbackOnBlock is UserAction.Required,
        _ => false
    };

    public static bool AreExemptionsAllowed(UserAction exemptionRequests) => exemptionRequests == UserAction.Allowed;

    // We need this hand-written constructor because we want to force the filename and snippet supportUrl
    // properties to _not_ have any leading or trailing whitespace, and we can't just use "with" expressions here.
    // Or, we could do it within the "with" properties list in FromProtobuf(), and do the same in
    // ApplyingUserResponse() whenever "template" is modified, but the bulk of the record is only constructed in
    // a couple of places, and we want consistency, so we're just pulling it out here into a constructor.
    [JsonConstructor]
    public DataSecurityIncidentNotification(string subTenantId, string uuid, string tsgId, Product product,
        string title, Disposition disposition, string incidentId, DateTime timestamp, string userId,
        string? applicationName, string filename, Direction direction, Action action, DataSecuritySnippet[] snippets,
        string supportUrl, string template, string? policyName, string? peripheralName, PeripheralType? peripheralType,
        EndpointPolicyType? policyType, UserAction exemptionRequests, UserAction feedbackOnBlock,
        UserAction feedbackOnAlert, string? feedback, FeedbackStatus feedbackStatus, ExemptionStatus exemptionStatus,
        DateTime? exemptionExpiry)
    {
        // JSON deserialization and FromProtobuf both pass through this body. The with expression
        // in ApplyingUserResponse uses the record's copy constructor instead, so it carries over
        // values that were already trimmed here.
        SubTenantId = subTenantId;
        Uuid = uuid;
        TsgId = tsgId;
        Product = product;
        Title = title;
        Disposition = disposition;
        IncidentId = incidentId;
        Timestamp = timestamp;
        UserId = userId;
        ApplicationName = applicationName;
        // Trim is called on filename, supportUrl and template, so these three must be non-null;
        // every other argument is stored as given.
        Filename = filename.Trim();
        Direction = direction;
        Action = action;
        Snippets = snippets;
        SupportUrl = supportUrl.Trim();
        Template = template.Trim();
        PolicyName = policyName;
        PeripheralName = peripheralName;
        PeripheralType = peripheralType;
        PolicyType = policyType;
        ExemptionRequests = exemptionRequests;
        FeedbackOnBlock = feedbackOnBlock;
        FeedbackOnAlert = feedbackOnAlert;
        Feedback = feedback;
        FeedbackStatus = feedbackStatus;
        ExemptionStatus = exemptionStatus;
        ExemptionExpiry = exemptionExpiry;
    }

    /// <summary>
    /// Compares every stored field, the snippets element by element. A null other gives false.
    /// </summary>
    public virtual bool Equals(DataSecurityIncidentNotification? other) =>
        other is not null &&
        (SubTenantId, Uuid, TsgId, Product, Title, Disposition, IncidentId, Timestamp, UserId, ApplicationName, Filename, Direction, Action) ==
        (other.SubTenantId, other.Uuid, other.TsgId, other.Product, other.Title, other.Disposition, other.IncidentId, other.Timestamp, other.UserId, other.ApplicationName, other.Filename, other.Direction, other.Action) &&
        Snippets.SequenceEqual(other.Snippets) &&
        (SupportUrl, Template, PolicyName, PeripheralName, PeripheralType, PolicyType, ExemptionRequests, FeedbackOnBlock, FeedbackOnAlert, Feedback, FeedbackStatus, ExemptionStatus, ExemptionExpiry) ==
        (other.SupportUrl, other.Template, other.PolicyName, other.PeripheralName, other.PeripheralType, other.PolicyType, other.ExemptionRequests, other.FeedbackOnBlock, other.FeedbackOnAlert, other.Feedback, other.FeedbackStatus, other.ExemptionStatus, other.ExemptionExpiry);

    /// <summary>
    /// Adds every stored property that Equals compares, including the per-instance Uuid.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(SubTenantId);
        hash.Add(Uuid);
        hash.Add(TsgId);
        hash.Add(Product);
        hash.Add(Title);
        hash.Add(Disposition);
        hash.Add(IncidentId);
        hash.Add(Timestamp);
        hash.Add(UserId);
        hash.Add(ApplicationName);
        hash.Add(Filename);
        hash.Add(Direction);
        hash.Add(Action);
        // Adding the elements rather than the array reference makes the hash depend on each
        // snippet's own hash and their order. An empty array adds nothing.
        foreach (var snippet in Snippets)
        {
            hash.Add(snippet);
        }

        hash.Add(SupportUrl);
        hash.Add(Template);
        hash.Add(PolicyName);
        hash.Add(PeripheralName);
        hash.Add(PeripheralType);
        hash.Add(PolicyType);
        hash.Add(ExemptionRequests);
        hash.Add(FeedbackOnBlock);
        hash.Add(FeedbackOnAlert);
        hash.Add(Feedback);
        hash.Add(FeedbackStatus);
        hash.Add(ExemptionStatus);
        hash.Add(ExemptionExpiry);
        return hash.ToHashCode();
    }
    
    /// <summary>
    /// Applies the static rule below to this record's UserId.
    /// </summary>
    public string UnqualifiedUser() => UnqualifiedUser(UserId);

    public static string UnqualifiedUser(string input)
    {
        // We need to take the user ID and remove any domain suffix or qualifier, as the TPU will just return a 400 Bad Request if it's
        // in the UPN / DN format ("user@domain" or "DOMAIN\user").
        // XccExecutionService will send the unqualified username, so if we don't do unqualify it first we'll get a
        // notification for one IM when it's really for another, which ends in a 400 Bad Request from TPU which breaks user feedback.
        var indexOfAtSymbol = input.IndexOf('@');
        // The '@' test runs first and wins. "name@realm" gives "name", and "DOM\name@realm" gives
        // "DOM\name", keeping the backslash part.
        if (indexOfAtSymbol >= 0)
        {
            return input.Substring(0, indexOfAtSymbol);
        }

        // Reached only when there is no '@'. "DOM\name" gives "name". With several backslashes the
        // first one splits, so "A\B\name" gives "B\name". Input with neither character, including
        // an empty string, is returned unchanged.
        var indexOfBackslash = input.IndexOf('\\');
        if (indexOfBackslash >= 0)
        {
            return input.Substring(indexOfBackslash + 1);
        }

        return input;
    }

    /// <summary>
    /// The main means of constructing a new DataSecurityIncidentNotification is from parsing a protobuf
    /// received from the tenant service, but Protobuf.NET doesn't support direct serialization / deserialization
    /// to/from [System]::Text.Json - we'll be fighting for string[] support alone.
    ///
    /// Fortunately the JsonParser is available, which converts from Google's (lets be kind and say idiosyncratic)
    /// JSON protocol into a fully valid Protobuf instance.
    ///
    /// So we can use the knowledge we have where the JSON came from - directly from a protobuf encode operation -
    /// to predictably parse the JSON into a C# object, which is a heck of a lot easier than trying to teach
    /// System.Text.Json to do arrays of array of arrays of serialization customizations.
    /// </summary>
    public static DataSecurityIncidentNotification FromProtobufJson(string json)
    {
        // Unknown fields are skipped, so messages carrying fields this type does not define still
        // parse. Malformed JSON makes the parser throw before the null check is reached.
        var notification = new JsonParser(JsonParser.Settings.Default.WithIgnoreUnknownFields(true)).Parse<IncidentNotification>(json)
                           ?? throw new Exception("Unable to parse DataSecurity.IncidentNotification from JSON: " + json);

        // All structural validation and enum mapping happen in FromProtobuf.
        return FromProtobuf(notification);
    }

    /// <summary>
    /// Applies a DataSecurity protobuf "UserResponse" to the current instance, returning an updated
    /// DataSecurityIncidentNotification with the updated exemption request status, updated feedback status,
    /// and/or updated exemption expiry time.
    /// </summary>
    public DataSecurityIncidentNotification ApplyingUserResponse(UserResponse response)
    {
        // An absent field keeps the status, and a present field throws when exemptions are not
        // allowed. A repeat of the current outcome, such as granted on Granted, is accepted
        // unchanged. Otherwise only Sent may move, to Granted or Denied. Example: a denial
        // arriving on Granted is not a repeat and Granted is not Sent, so it throws.
        ExemptionStatus UpdatedExemptionStatus()
        {
            if (!response.HasExemptionGranted)
            {
                return ExemptionStatus;
            }

            if (!ExemptionAllowed)
            {
                throw new Exception($"Invalid data security response received with ExemptionGranted = {response.ExemptionGranted} when ExemptionRequests = {ExemptionRequests}");
            }

            if (ExemptionStatus is ExemptionStatus.Granted && response.ExemptionGranted ||
                ExemptionStatus is ExemptionStatus.Denied && !response.ExemptionGranted)
            {
                return ExemptionStatus;
            }

            if (ExemptionStatus is not ExemptionStatus.Sent)
            {
                throw new Exception($"Invalid data security response received with ExemptionGranted = {response.ExemptionGranted} when ExemptionStatus = {ExemptionStatus}");
            }

            // A grant must carry an expiry. A denial may omit it, and UpdatedExemptionExpiry then
            // keeps the current value.
            if (response.ExemptionGranted && !response.HasExemptionExpiryTimestamp)
            {
                throw new Exception("Invalid data security response received with ExemptionGranted = True but the mandatory ExemptionExpiryTimestamp was not specified");
            }

            // Exemption denied responses don't define an expiry time, so we must use the current incident notification's value
            return response.ExemptionGranted
                ? ExemptionStatus.Granted
                : ExemptionStatus.Denied;
        }

        // An absent field keeps the status, and an acknowledgment throws when feedback is not
        // allowed. A repeated acknowledgment on Acknowledged is kept. Otherwise the status must be
        // Sent: true moves it to Acknowledged, false leaves it Sent. Trace: NotAllowed with
        // acknowledged false passes the first check but fails the Sent check and throws.
        FeedbackStatus UpdatedFeedbackStatus()
        {
            if (!response.HasFeedbackAcknowledged)
            {
                return FeedbackStatus;
            }

            if (!FeedbackAllowed && response.FeedbackAcknowledged)
            {
                throw new Exception($"Invalid data security response received with FeedbackReceived = {response.FeedbackAcknowledged} when FeedbackOnAlert = {FeedbackOnAlert} and FeedbackOnBlock = {FeedbackOnBlock}");
            }
            
            if (FeedbackStatus == FeedbackStatus.Acknowledged && response.FeedbackAcknowledged)
            {
                return FeedbackStatus;
            }

            if (FeedbackStatus is not FeedbackStatus.Sent)
            {
                throw new Exception($"Invalid data security response received with FeedbackReceived = {response.FeedbackAcknowledged} when FeedbackStatus = {FeedbackStatus}");
            }

            return response.FeedbackAcknowledged
                ? FeedbackStatus.Acknowledged
                : FeedbackStatus;
        }

        // An absent or null timestamp keeps the current expiry. Otherwise the text is parsed with
        // the same settings as the incident timestamp, regardless of whether the response grants
        // or denies.
        DateTime? UpdatedExemptionExpiry()
        {
            if (!response.HasExemptionExpiryTimestamp)
            {
                return ExemptionExpiry;
            }

            var expiryTimestamp = response.ExemptionExpiryTimestamp;
            if (expiryTimestamp == null)
            {
                return ExemptionExpiry;
            }
            
            if (!DateTime.TryParse(response.ExemptionExpiryTimestamp, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.RoundtripKind, out var result))
            {
                throw new FormatException($"Exemption expiry timestamp '{expiryTimestamp}' was not recognized as a valid DateTime.");
            }

            return result;
        }

        // This check runs before the with expression, so a mismatched response throws before any
        // status helper is evaluated.
        if (response.IncidentId != IncidentId)
        {
            throw new Exception($"Invalid attempt to apply data security UserResponse with incidentId = {response.IncidentId} to DataSecurityIncidentNotification with incidentId = {IncidentId}");
        }

        // The initializers run in order: exemption, then feedback, then expiry. If one throws, no
        // copy is produced and this immutable instance is left as it was.
        return this with
        {
            ExemptionStatus = UpdatedExemptionStatus(),
            FeedbackStatus = UpdatedFeedbackStatus(),
            ExemptionExpiry = UpdatedExemptionExpiry()
        };
    }

    /// <summary>
    /// The statements after the local functions validate in order: null Incident or Template, a
    /// missing sub-message for the named product, then action and timestamp conversion. Only after
    /// that do the helpers read sub-messages. Every product-dispatching helper throws for anything
    /// other than InlineDlp or EndpointDlp.
    /// </summary>
    public static DataSecurityIncidentNotification FromProtobuf(IncidentNotification protobuf)
    {
        // Inline DLP and endpoint DLP incidents each carry their own "filename" property.
        string? GetFilename(Incident incident)
        {
            if (incident.Product == Dem.Protobuf.DataSecurity.Product.InlineDlp)
            {
                return incident.InlineDlp.Filename;
            }

            if (incident.Product == Dem.Protobuf.DataSecurity.Product.EndpointDlp)
            {
                return incident.EndpointDlp.Filename;
            }

            throw new Exception($"Unsupported DataSecurity product {incident.Product}");
        }

        Direction GetDirection(Incident incident)
        {
            if (incident.Product == Dem.Protobuf.DataSecurity.Product.InlineDlp)
            {
                // Direction is mapped by member name through ParseDirection, so a protobuf name
                // with no local member throws there.
                return ParseDirection(incident.InlineDlp.Direction.ToString());
            }

            if (incident.Product == Dem.Protobuf.DataSecurity.Product.EndpointDlp)
            {
                return ParseDirection(incident.EndpointDlp.Direction.ToString());
            }

            throw new Exception($"Unsupported DataSecurity product {incident.Product}");
        }

        DataSecuritySnippet[] GetSnippets(Incident incident)
        {
            if (incident.Product == Dem.Protobuf.DataSecurity.Product.InlineDlp)
            {
                // Null entries are dropped, and each snippet's confidence is mapped by name
                // through ToLocalConfidenceLevel while its left, detection and right text are
                // kept.
                return incident.InlineDlp.Snippets
                    .Where(static snippet => snippet != null)
                    .Select(static snippet => new DataSecuritySnippet(ToLocalConfidenceLevel(snippet.Confidence), snippet.Left, snippet.Detection, snippet.Right))
                    .ToArray();
            }

            if (incident.Product == Dem.Protobuf.DataSecurity.Product.EndpointDlp)
            {
                return incident.EndpointDlp.Snippets
                    .Where(static snippet => snippet != null)
                    .Select(static snippet => new DataSecuritySnippet(ToLocalConfidenceLevel(snippet.Confidence), snippet.Left, snippet.Detection, snippet.Right))
                    .ToArray();
            }

            throw new Exception($"Unsupported DataSecurity product {incident.Product}");
        }

        string GetTemplate(IncidentNotification notification)
        {
            // We try to display, in order:
            //     - For the readonly endpoint peripheral case, the readonly-peripheral-template
            //     - For the non-readonly endpoint peripheral case, the peripheral-template
            //     - For the other endpoint DLP cases, the file-template or enforcement-nonfile-template depending on whether there's a filename or not
            //     - For the inline DLP cases, the same file-template as the other endpoint DLP cases, or nonFileNotification otherwise

            if (notification.Incident.Product == Dem.Protobuf.DataSecurity.Product.InlineDlp)
            {
                // A whitespace-only filename counts as absent, so the non-file template is chosen.
                // Every chosen template is trimmed and must be non-empty, otherwise the conversion
                // throws.
                if (notification.Incident.InlineDlp.Filename.Trim().IsEmpty())
                {
                    var nonFileNotification = notification.Template.NonFileNotification.Trim();
                    if (string.IsNullOrEmpty(nonFileNotification))
                    {
                        throw new Exception("The 'nonFileNotification' property is required but is either not present or it is blank");
                    }

                    return nonFileNotification;
                }

                var fileNotification = notification.Template.FileNotification.Trim();
                if (string.IsNullOrEmpty(fileNotification))
                {
                    throw new Exception("The 'fileNotification' property is required but is either not present or it is blank");
                }

                return fileNotification;
            }

            if (notification.Incident.Product == Dem.Protobuf.DataSecurity.Product.EndpointDlp)
            {
                // For endpoint incidents the peripheral policy check comes before the filename
                // check. A peripheral incident that also has a filename still gets a peripheral
                // template, and readonly selects the readonly variant.
                if (notification.Incident.EndpointDlp.PolicyType == Dem.Protobuf.DataSecurity.EndpointPolicyType.Peripheral)
                {
                    if (notification.Incident.EndpointDlp.Peripheral.Readonly)
                    {
                        var readonlyPeripheralNotification = notification.Template.ReadonlyPeripheralNotification.Trim();
                        if (string.IsNullOrEmpty(readonlyPeripheralNotification))
                        {
                            throw new Exception("The 'readonlyPeripheralNotification' property is required but is either not present or it is blank");
                        }

                        return readonlyPeripheralNotification;
                    }

                    var peripheralNotification = notification.Template.PeripheralNotification.Trim();
                    if (string.IsNullOrEmpty(peripheralNotification))
                    {
                        throw new Exception("The 'peripheralNotification' property is required but is either not present or it is blank");
                    }

                    return peripheralNotification;
                }

                if (notification.Incident.EndpointDlp.Filename.Trim().IsEmpty())
                {
                    var nonFileNotification = notification.Template.NonFileNotification.Trim();
                    if (string.IsNullOrEmpty(nonFileNotification))
                    {
                        throw new Exception("The 'nonFileNotification' property is required but is either not present or it is blank");
                    }

                    return nonFileNotification;
                }

                var fileNotification = notification.Template.FileNotification.Trim();
                if (string.IsNullOrEmpty(fileNotification))
                {
                    throw new Exception("The 'fileNotification' property is required but is either not present or it is blank");
                }

                return fileNotification;
            }

            throw new Exception($"Unsupported DataSecurity product {notification.Incident.Product}");
        }

        PeripheralType? GetPeripheralType(Incident incident)
        {
            if (incident.Product == Dem.Protobuf.DataSecurity.Product.InlineDlp)
            {
                return default;
            }

            if (incident.Product == Dem.Protobuf.DataSecurity.Product.EndpointDlp)
            {
                // Without an initialized peripheral the type is null, so FormattedMessage leaves
                // [Peripheral Type] and [Transfer Method] in the text.
                if (!incident.EndpointDlp.Peripheral.IsInitialized())
                {
                    return default;
                }

                // A protobuf value with no name turns into digits through ToString, and Enum.Parse
                // accepts numeric strings. For example, an unnamed 7 becomes a local value 7,
                // which IsDefined rejects unless 7 is defined locally. A protobuf name missing
                // from the local enum makes Enum.Parse itself throw.
                var peripheralType = Enum.Parse<PeripheralType>(incident.EndpointDlp.Peripheral.Type.ToString());
                if (!Enum.IsDefined(peripheralType))
                {
                    throw new Exception($"Invalid PeripheralType {peripheralType}");
                }

                // A printer flagged readonly is rejected outright, so readonly peripherals here
                // are never printers.
                if (peripheralType is Models.PeripheralType.Printer && incident.EndpointDlp.Peripheral.Readonly)
                {
                    throw new Exception("A readonly printer does not make sense");
                }

                return peripheralType;
            }

            throw new Exception($"Unsupported DataSecurity product {incident.Product}");
        }

        EndpointPolicyType? GetPolicyType(Incident incident)
        {
            if (incident.Product == Dem.Protobuf.DataSecurity.Product.InlineDlp)
            {
                return default;
            }

            if (incident.Product == Dem.Protobuf.DataSecurity.Product.EndpointDlp)
            {
                // The policy type is read only behind the same peripheral initialization gate as
                // the peripheral type and name; otherwise it is null.
                if (!incident.EndpointDlp.Peripheral.IsInitialized())
                {
                    return default;
                }

                var type = Enum.Parse<EndpointPolicyType>(incident.EndpointDlp.PolicyType.ToString());
                if (!Enum.IsDefined(type))
                {
                    throw new Exception($"Invalid EndpointPolicyType {type}");
                }

                return type;
            }

            throw new Exception($"Unsupported DataSecurity product {incident.Product}");
        }

        UserAction GetUserAction(Dem.Protobuf.DataSecurity.UserAction action)
        {
            // Uses the same name mapping and IsDefined guard as GetPeripheralType.
            var userAction = Enum.Parse<UserAction>(action.ToString());
            if (!Enum.IsDefined(userAction))
            {
                throw new Exception($"Invalid UserAction {userAction}");
            }

            return userAction;
        }

        Product GetProduct(Dem.Protobuf.DataSecurity.Product product)
        {
            // Same name mapping. A product whose name exists in both enums passes here even if
            // later helpers reject it.
            var value = Enum.Parse<Product>(product.ToString());
            if (!Enum.IsDefined(value))
            {
                throw new Exception($"Invalid Product {value}");
            }

            return value;
        }

        Direction ParseDirection(string value)
        {
            // TryParse returns false for unknown names. Numeric strings parse, and IsDefined then
            // catches values with no local member.
            if (!Enum.TryParse(value, out Direction direction))
            {
                throw new Exception("Unable to convert DataSecurity protobuf direction " + value);
            }

            if (!Enum.IsDefined(direction))
            {
                throw new Exception($"Invalid Direction {direction}");
            }

            return direction;
        }

        // These null checks must come first so the helpers and conversions below can dereference
        // Incident, Template and the product's sub-message.
        if (protobuf.Incident is null)
        {
            throw new Exception("Malformed DataSecurity IncidentNotification, Incident is null");
        }

        if (protobuf.Template is null)
        {
            throw new Exception("Malformed DataSecurity IncidentNotification, Template is null");
        }

        if (protobuf.Incident.Product == Dem.Protobuf.DataSecurity.Product.InlineDlp && protobuf.Incident.InlineDlp is null)
        {
            throw new Exception($"Malformed DataSecurity IncidentNotification, Product = {protobuf.Incident.Product} but the InLineDlp property is null");
        }

        if (protobuf.Incident.Product == Dem.Protobuf.DataSecurity.Product.EndpointDlp && protobuf.Incident.EndpointDlp is null)
        {
            throw new Exception($"Malformed DataSecurity IncidentNotification, Product = {protobuf.Incident.Product} but the EndpointDlp property is null");
        }

        if (!Enum.TryParse(protobuf.Incident.Action.ToString(), out Action action))
        {
            throw new Exception($"Unable to convert DataSecurity protobuf action {protobuf.Incident.Action}");
        }

        if (!Enum.IsDefined(action))
        {
            throw new Exception($"Invalid Action {action}");
        }

        // Uses the same parse settings as the exemption expiry in ApplyingUserResponse.
        if (!DateTime.TryParse(protobuf.Incident.Timestamp, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.RoundtripKind, out var timestamp))
        {
            throw new FormatException("String '" + protobuf.Incident.Timestamp + "' was not recognized as a valid DateTime.");
        }

        var exemptionRequests = GetUserAction(protobuf.Template.ExemptionRequests);
        var feedbackOnBlock = GetUserAction(protobuf.Template.FeedbackOnBlock);
        var feedbackOnAlert = GetUserAction(protobuf.Template.FeedbackOnAlert);

        // The starting statuses reuse the static rules, so they agree with FeedbackAllowed and
        // ExemptionAllowed. For example, Alert with FeedbackOnAlert Required starts as Unsent.
        var feedbackStatus = IsFeedbackAllowed(action, feedbackOnAlert, feedbackOnBlock)
            ? FeedbackStatus.Unsent
            : FeedbackStatus.NotAllowed;

        var exemptionStatus = AreExemptionsAllowed(exemptionRequests)
            ? ExemptionStatus.Unsent
            : ExemptionStatus.NotAllowed;

        // Arguments evaluate left to right, so for an unsupported product GetApplication is the
        // first helper to throw. Feedback and expiry always start null.
        return new DataSecurityIncidentNotification(
            protobuf.SubTenantId,
            Guid.NewGuid().ToString(),
            protobuf.Incident.TsgId,
            GetProduct(protobuf.Incident.Product),
            "Data Security",
            Disposition.Unsatisfied,
            protobuf.Incident.Id,
            timestamp,
            protobuf.Incident.UserId,
            GetApplication(protobuf.Incident),
            GetFilename(protobuf.Incident)!,
            GetDirection(protobuf.Incident),
            action,
            GetSnippets(protobuf.Incident),
            protobuf.Template.SupportUrl,
            GetTemplate(protobuf),
            GetPolicyName(protobuf.Incident),
            GetPeripheralName(protobuf.Incident),
            GetPeripheralType(protobuf.Incident),
            GetPolicyType(protobuf.Incident),
            exemptionRequests,
            feedbackOnBlock,
            feedbackOnAlert,
            feedback: null,
            feedbackStatus,
            exemptionStatus,
            exemptionExpiry: null);
    }

    /// <summary>
    /// Placeholders are replaced ordinally and case-insensitively, each only when its value is
    /// present, so a placeholder without a value stays literally in the text. Example: "[File Name]
    /// [Action] when [Direction] [App Name]" with Filename "a.txt", Block, Upload and
    /// ApplicationName "Mail" gives "a.txt was blocked when uploaded to Mail".
    /// </summary>
    public string FormattedMessage()
    {
        // Any type not listed renders as UNKNOWN with the enum's text in parentheses, rather than
        // throwing.
        string PeripheralTypeToString(PeripheralType type) => type switch
        {
            Models.PeripheralType.Printer => "printer",
            Models.PeripheralType.UsbDevice => "USB device",
            Models.PeripheralType.NetworkShare => "network share",
            _ => $"UNKNOWN({type})",
        };

        var formattedMessage = Template;
        // [Direction] is replaced only together with a non-empty filename, and any direction other
        // than Upload reads "downloaded from".
        if (Filename.Length > 0)
        {
            formattedMessage = formattedMessage.Replace("[File Name]", Filename,
                StringComparison.OrdinalIgnoreCase);

            formattedMessage = Direction is Direction.Upload
                ? formattedMessage.Replace("[Direction]", "uploaded to", StringComparison.OrdinalIgnoreCase)
                : formattedMessage.Replace("[Direction]", "downloaded from", StringComparison.OrdinalIgnoreCase);
        }

        // Actions other than Block and Alert leave [Action] unreplaced.
        if (Action is Action.Block)
        {
            formattedMessage = formattedMessage.Replace("[Action]", "was blocked", StringComparison.OrdinalIgnoreCase);
        }
        else if (Action is Action.Alert)
        {
            formattedMessage = formattedMessage.Replace("[Action]", "was flagged", StringComparison.OrdinalIgnoreCase);
        }

        var applicationName = ApplicationName;
        if (applicationName is not null && applicationName.Length > 0)
        {
            formattedMessage = formattedMessage.Replace("[App Name]", applicationName, StringComparison.OrdinalIgnoreCase);
        }

        // Each if { replace() } looks identical, but subtly differ depending on PeripheralType and Direction.
        //
        // Could be made into a local function, but we only call the function once, so it doesn't make sense to.
        var peripheralType = PeripheralType;
        if (peripheralType is not null)
        {
            var value = peripheralType.GetValueOrDefault();

            formattedMessage = formattedMessage.Replace("[Peripheral Type]", PeripheralTypeToString(value), StringComparison.OrdinalIgnoreCase);

            // Printers always read "printed" whatever the direction; other peripherals follow
            // Direction the same way file transfers do.
            if (value is Models.PeripheralType.Printer)
            {
                formattedMessage = formattedMessage.Replace("[Transfer Method]", "printed", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                formattedMessage = Direction is Direction.Upload
                    ? formattedMessage.Replace("[Transfer Method]", "transferred to", StringComparison.OrdinalIgnoreCase)
                    : formattedMessage.Replace("[Transfer Method]", "transferred from", StringComparison.OrdinalIgnoreCase);
            }
        }

        var peripheralName = PeripheralName;
        // Null and empty names both leave [Peripheral Name] in place.
        if (peripheralName is not null && peripheralName.Length > 0)
        {
            formattedMessage = formattedMessage.Replace("[Peripheral Name]", peripheralName, StringComparison.OrdinalIgnoreCase);
        }

        var policyName = PolicyName;
        // For inline incidents PolicyName is always null, so [Policy Name] remains in their text.
        if (policyName is not null && policyName.Length > 0)
        {
            formattedMessage = formattedMessage.Replace("[Policy Name]", policyName, StringComparison.OrdinalIgnoreCase);
        }

        // We intentionally leave %PROFILE_NAME% and %DATA_PATTERN% as they are - they're added in DefendingAgentManager.HandleIncident,
        // and so must be replaced in that module.
        return formattedMessage;
    }

    /// <summary>
    /// Only inline incidents carry an application name; endpoint incidents get null, and any other
    /// product throws.
    /// </summary>
    internal static string? GetApplication(Incident incident)
    {
        // The ApplicationName property only exists in the inline DLP case
        if (incident.Product == Dem.Protobuf.DataSecurity.Product.InlineDlp)
        {
            return incident.InlineDlp.ApplicationName;
        }

        if (incident.Product == Dem.Protobuf.DataSecurity.Product.EndpointDlp)
        {
            return default;
        }

        throw new Exception($"Unsupported DataSecurity product {incident.Product}");
    }

    /// <summary>
    /// Maps by member name with the same numeric-string and IsDefined behaviour as the other enum
    /// conversions.
    /// </summary>
    internal static ConfidenceLevel ToLocalConfidenceLevel(Dem.Protobuf.DataSecurity.ConfidenceLevel source)
    {
        var type = Enum.Parse<ConfidenceLevel>(source.ToString());
        if (!Enum.IsDefined(type))
        {
            throw new Exception($"Invalid ConfidenceLevel {type}");
        }

        return type;
    }

    /// <summary>
    /// For endpoint incidents the policy name comes from the incident's ProfileName; inline
    /// incidents get null.
    /// </summary>
    internal static string? GetPolicyName(Incident incident)
    {
        if (incident.Product == Dem.Protobuf.DataSecurity.Product.InlineDlp)
        {
            return default;
        }

        if (incident.Product == Dem.Protobuf.DataSecurity.Product.EndpointDlp)
        {
            return incident.ProfileName;
        }

        throw new Exception($"Unsupported DataSecurity product {incident.Product}");
    }

    /// <summary>
    /// Endpoint incidents get the peripheral's Name only when the peripheral sub-message reports
    /// initialized, otherwise null.
    /// </summary>
    internal static string? GetPeripheralName(Incident incident)
    {
        if (incident.Product == Dem.Protobuf.DataSecurity.Product.InlineDlp)
        {
            return default;
        }

        if (incident.Product == Dem.Protobuf.DataSecurity.Product.EndpointDlp)
        {
            return !incident.EndpointDlp.Peripheral.IsInitialized()
                ? null
                : incident.EndpointDlp.Peripheral.Name;
        }

        throw new Exception($"Unsupported DataSecurity product {incident.Product}");
    }
}
