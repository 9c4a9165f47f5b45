using System.Text.Json.Serialization;

namespace Fenlavia.Desktop.Shared;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(HelloMessage))]
[JsonSerializable(typeof(ControlMessage))]
[JsonSerializable(typeof(Fenlavia.Desktop.SignalingClient.SessionDto))]
[JsonSerializable(typeof(Fenlavia.Desktop.SignalingClient.ClaimBody))]
[JsonSerializable(typeof(Fenlavia.Desktop.SignalingClient.CreateSessionBody))]
[JsonSerializable(typeof(Fenlavia.Desktop.SignalingClient.EndSessionBody))]
[JsonSerializable(typeof(Fenlavia.Desktop.SignalingClient.AuthUserPassBody))]
[JsonSerializable(typeof(Fenlavia.Desktop.SignalingClient.LoginResponseDto))]
[JsonSerializable(typeof(Fenlavia.Desktop.SignalingClient.RegisterResponseDto))]
[JsonSerializable(typeof(Fenlavia.Desktop.SignalingClient.ErrorBodyDto))]
[JsonSerializable(typeof(FileControlMessage))]
[JsonSerializable(typeof(FileEntryDto))]
[JsonSerializable(typeof(System.Collections.Generic.List<FileEntryDto>))]
internal partial class AppJsonContext : JsonSerializerContext;
