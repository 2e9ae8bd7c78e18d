/*
 * Builds and exposes the protobuf file descriptor for the DataSecurity enums and messages. A
 * static constructor decodes an embedded serialized descriptor and passes it to
 * FileDescriptor.FromGeneratedCode. The type info it passes links each descriptor entry to its CLR
 * type, parser and property names. The Descriptor property then returns that cached result, and
 * the class has no other state.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace DataSecurity {

  /// <summary>Holder for reflection information generated from agents/data_security_incident.proto</summary>
  public static class DataSecurityIncidentReflection {
    #region Descriptor
    /// <summary>File descriptor for agents/data_security_incident.proto</summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Read-only access to the descriptor. Only the static constructor assigns the field, so every
    /// read after type initialization sees the same instance.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }

    /// <summary>
    /// C# runs this once, before the first access to any static member, so Descriptor is populated
    /// before a caller can read it. If decoding or building throws, the runtime wraps the error in
    /// a TypeInitializationException, and later uses of the class fail too.
    /// </summary>
    static DataSecurityIncidentReflection() {
      // The concatenated Base64 text is the serialized descriptor as a single string. Malformed
      // text makes FromBase64String throw FormatException, so the pieces must stay intact and in
      // order.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CiNhZ2VudHMvZGF0YV9zZWN1cml0eV9pbmNpZGVudC5wcm90bxIMRGF0YVNl",
            "Y3VyaXR5IpMGCghJbmNpZGVudBIOCgZ0c2dfaWQYASABKAkSCgoCaWQYAiAB",
            "KAkSJgoHcHJvZHVjdBgDIAEoDjIVLkRhdGFTZWN1cml0eS5Qcm9kdWN0Eg8K",
            "B3VzZXJfaWQYBCABKAkSEQoJdGltZXN0YW1wGAUgASgJEjEKCmNvbmZpZGVu",
            "Y2UYBiABKA4yHS5EYXRhU2VjdXJpdHkuQ29uZmlkZW5jZUxldmVsEhIKCnBy",
            "b2ZpbGVfaWQYByABKAkSFAoMcHJvZmlsZV9uYW1lGAggASgJEiQKBmFjdGlv",
            "bhgJIAEoDjIULkRhdGFTZWN1cml0eS5BY3Rpb24SPgoKaW5saW5lX2RscBgK",
            "IAEoCzIoLkRhdGFTZWN1cml0eS5JbmNpZGVudC5JbmxpbmVEbHBJbmNpZGVu",
            "dEgAEjwKCWVtYWlsX2RscBgLIAEoCzInLkRhdGFTZWN1cml0eS5JbmNpZGVu",
            "dC5FbWFpbERscEluY2lkZW50SAAa9QIKEUlubGluZURscEluY2lkZW50EioK",
            "CWRpcmVjdGlvbhgBIAEoDjIXLkRhdGFTZWN1cml0eS5EaXJlY3Rpb24SFQoI",
            "ZmlsZW5hbWUYAiABKAlIAIgBARIaCg1maWxlbmFtZV9oYXNoGAMgASgJSAGI",
            "AQESFgoOYXBwbGljYXRpb25faWQYBCABKAkSGAoQYXBwbGljYXRpb25fbmFt",
            "ZRgFIAEoCRJCCghzbmlwcGV0cxgGIAMoCzIwLkRhdGFTZWN1cml0eS5JbmNp",
            "ZGVudC5JbmxpbmVEbHBJbmNpZGVudC5TbmlwcGV0GmwKB1NuaXBwZXQSMQoK",
            "Y29uZmlkZW5jZRgBIAEoDjIdLkRhdGFTZWN1cml0eS5Db25maWRlbmNlTGV2",
            "ZWwSDAoEbGVmdBgCIAEoCRIRCglkZXRlY3Rpb24YAyABKAkSDQoFcmlnaHQY",
            "BCABKAlCCwoJX2ZpbGVuYW1lQhAKDl9maWxlbmFtZV9oYXNoGhIKEEVtYWls",
            "RGxwSW5jaWRlbnRCEgoQcHJvZHVjdF9pbmNpZGVudCo4CgdQcm9kdWN0EhYK",
            "ElBST0RVQ1RfSU5MSU5FX0RMUBAAEhUKEVBST0RVQ1RfRU1BSUxfRExQEAEq",
            "YwoPQ29uZmlkZW5jZUxldmVsEhgKFENPTkZJREVOQ0VfTEVWRUxfTE9XEAAS",
            "GwoXQ09ORklERU5DRV9MRVZFTF9NRURJVU0QARIZChVDT05GSURFTkNFX0xF",
            "VkVMX0hJR0gQAioxCglEaXJlY3Rpb24SEAoMRElSRUNUSU9OX1VQEAASEgoO",
            "RElSRUNUSU9OX0RPV04QASosCgZBY3Rpb24SEAoMQUNUSU9OX0FMRVJUEAAS",
            "EAoMQUNUSU9OX0JMT0NLEAFiBnByb3RvMw=="));
      // The empty array means the descriptor depends on no other files. Enum types are listed in
      // the order their descriptors appear. Message entries nest the same way the messages nest.
      // Each property-name array must match the field order in the descriptor. The second array
      // names oneofs: ProductIncident on Incident, Filename and FilenameHash on InlineDlpIncident.
      // Snippet has no oneofs, and EmailDlpIncident has neither fields nor oneofs.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::DataSecurity.Product), typeof(global::DataSecurity.ConfidenceLevel), typeof(global::DataSecurity.Direction), typeof(global::DataSecurity.Action), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::DataSecurity.Incident), global::DataSecurity.Incident.Parser, new[]{ "TsgId", "Id", "Product", "UserId", "Timestamp", "Confidence", "ProfileId", "ProfileName", "Action", "InlineDlp", "EmailDlp" }, new[]{ "ProductIncident" }, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::DataSecurity.Incident.Types.InlineDlpIncident), global::DataSecurity.Incident.Types.InlineDlpIncident.Parser, new[]{ "Direction", "Filename", "FilenameHash", "ApplicationId", "ApplicationName", "Snippets" }, new[]{ "Filename", "FilenameHash" }, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::DataSecurity.Incident.Types.InlineDlpIncident.Types.Snippet), global::DataSecurity.Incident.Types.InlineDlpIncident.Types.Snippet.Parser, new[]{ "Confidence", "Left", "Detection", "Right" }, null, null, null, null)}), new pbr::GeneratedClrTypeInfo(typeof(global::DataSecurity.Incident.Types.EmailDlpIncident), global::DataSecurity.Incident.Types.EmailDlpIncident.Parser, null, null, null, null, null)})
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
