using System.Text.Json.Serialization;

namespace JalsaTor.Nucleo;

[JsonSerializable(typeof(RespuestaEntrar))]
[JsonSerializable(typeof(RespuestaYo))]
[JsonSerializable(typeof(RespuestaConexiones))]
[JsonSerializable(typeof(RespuestaSubida))]
[JsonSerializable(typeof(RespuestaActa))]
[JsonSerializable(typeof(RespuestaEstado))]
[JsonSerializable(typeof(RespuestaAudioConservado))]
[JsonSerializable(typeof(RespuestaAudioDescarga))]
[JsonSerializable(typeof(RespuestaTranscripcion))]
[JsonSerializable(typeof(RespuestaEnvio))]
[JsonSerializable(typeof(RespuestaExportar))]
[JsonSerializable(typeof(ActaLista))]
[JsonSerializable(typeof(Derecho))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
internal sealed partial class JsonApp : JsonSerializerContext;
