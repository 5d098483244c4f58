using System.Text.Json.Serialization;

namespace GalvaLia.Common.Events;

/// <summary>
/// Source-specific body.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(ProcessEventPayload), "process")]
[JsonDerivedType(typeof(FileEventPayload), "file")]
[JsonDerivedType(typeof(RegistryEventPayload), "registry")]
[JsonDerivedType(typeof(ImageEventPayload), "image")]
[JsonDerivedType(typeof(PowerShellEventPayload), "powershell")]
[JsonDerivedType(typeof(SysmonEventPayload), "sysmon")]
[JsonDerivedType(typeof(InternalEventPayload), "internal")]
[JsonDerivedType(typeof(WfpFlowEventPayload), "wfp")]
public abstract record EventPayload;
