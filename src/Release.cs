using System.Collections.Generic;
using System.Runtime.Serialization;

/// <summary>
/// The runtime package manifest, runtime.json, as RuntimeInstaller checks it.
/// </summary>
[DataContract]
internal sealed class Release {
    [DataMember] public int schema;
    [DataMember] public string platform, version, sha256, archive, entrypoint;
    [DataMember] public long size;
    [DataMember] public FileRecord[] files;
    [DataMember] public string[] urls;
    // Lowercased host authority, such as "localhost:8443", to the SHA-256 hex of its leaf certificate.
    [DataMember] public Dictionary<string, string> certificate_pins;
}

/// <summary>
/// One file of the runtime package, with its lowercase SHA-256 hex.
/// </summary>
[DataContract]
internal sealed class FileRecord {
    [DataMember] public string path, sha256;
    [DataMember] public long size;
}
