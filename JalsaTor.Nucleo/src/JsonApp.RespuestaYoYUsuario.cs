/*
 * Supplies System.Text.Json metadata and direct-write serializers for a download piece (index,
 * seconds, URL), a response that pairs a user with a Derecho, the user record, a string-to-string
 * dictionary, and lists of AccionActa and ConexionIa. Public accessors hand callers a cached
 * JsonTypeInfo obtained through Options.GetTypeInfo, which calls back into the Create_ methods.
 * Those methods defer the per-member descriptors to the PropInit methods until the library first
 * asks for them. Each SerializeHandler writes JSON straight to a Utf8JsonWriter, and a nested
 * value is written by calling the nested type's handler, so RespuestaYo output depends on the
 * Usuario and Derecho handlers.
 */
namespace JalsaTor.Nucleo;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using global::System.Collections.Generic;

internal sealed partial class JsonApp
    : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// The first read asks Options.GetTypeInfo for the metadata and stores it in
    /// _TrozoDescargaJson; later reads return the stored instance. The ??= takes no lock, so two
    /// first reads at the same moment may each resolve the metadata, and the last assignment is
    /// kept.
    /// </summary>
    public JsonTypeInfo<Nucleo.TrozoDescargaJson> TrozoDescargaJson
    {
        get => _TrozoDescargaJson ??= (JsonTypeInfo<Nucleo.TrozoDescargaJson>)Options.GetTypeInfo(typeof(Nucleo.TrozoDescargaJson));
    }

    /// <summary>
    /// Builds the TrozoDescargaJson metadata for the given options. Both branches end by recording
    /// this context as OriginatingResolver, so the returned info always names the resolver that
    /// produced it.
    /// </summary>
    private JsonTypeInfo<Nucleo.TrozoDescargaJson> Create_TrozoDescargaJson(JsonSerializerOptions options)
    {
        // If the options carry a converter for this type added at runtime, the helper returns
        // metadata built around that converter. The object description below is then skipped
        // entirely, including the fast SerializeHandler.
        if (!TryGetTypeInfoForRuntimeCustomConverter<Nucleo.TrozoDescargaJson>(options, out JsonTypeInfo<Nucleo.TrozoDescargaJson> jsonTypeInfo))
        {
            // Instances come from the parameterless constructor, so deserialization assigns the
            // properties one by one after creation. The initializer lambda ignores its argument
            // and uses the captured options, and it builds the property list only when the library
            // first needs it.
            JsonObjectInfoValues<Nucleo.TrozoDescargaJson> objectInfo = new()
            {
                ObjectCreator = () => new Nucleo.TrozoDescargaJson(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => TrozoDescargaJsonPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = () => typeof(Nucleo.TrozoDescargaJson).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = TrozoDescargaJsonSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // No per-type number handling is set, so the options-level setting governs how Indice
            // and Segundos are read and written.
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Returns one descriptor per serialized member, in the order Indice, Segundos, Url. Each
    /// getter and setter casts the boxed object to TrozoDescargaJson, so any other object passed in
    /// throws InvalidCastException. The AttributeProviderFactory lambdas look the property up by
    /// name and exact type through reflection, and they run only when attributes are requested.
    /// </summary>
    private static JsonPropertyInfo[] TrozoDescargaJsonPropInit(JsonSerializerOptions options)
    {
        // The length must equal the number of descriptors filled below; a slot left unfilled would
        // stay null in the returned array.
        var properties = new JsonPropertyInfo[3];

        JsonPropertyInfoValues<int> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::JalsaTor.Nucleo.TrozoDescargaJson),
            Converter = null,
            Getter = static obj => ((global::JalsaTor.Nucleo.TrozoDescargaJson)obj).Indice,
            Setter = static (obj, value) => ((global::JalsaTor.Nucleo.TrozoDescargaJson)obj).Indice = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Indice",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.TrozoDescargaJson).GetProperty("Indice", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

        JsonPropertyInfoValues<double> info1 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::JalsaTor.Nucleo.TrozoDescargaJson),
            Converter = null,
            Getter = static obj => ((global::JalsaTor.Nucleo.TrozoDescargaJson)obj).Segundos,
            Setter = static (obj, value) => ((global::JalsaTor.Nucleo.TrozoDescargaJson)obj).Segundos = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Segundos",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.TrozoDescargaJson).GetProperty("Segundos", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

        // The null-forgiving operator in the setter only silences the compiler warning. A JSON
        // null read for Url is still assigned unless the nullability flags below are enforced.
        JsonPropertyInfoValues<string?> info2 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::JalsaTor.Nucleo.TrozoDescargaJson),
            Converter = null,
            Getter = static obj => ((global::JalsaTor.Nucleo.TrozoDescargaJson)obj).Url,
            Setter = static (obj, value) => ((global::JalsaTor.Nucleo.TrozoDescargaJson)obj).Url = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Url",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.TrozoDescargaJson).GetProperty("Url", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
        // With nullable-annotation checking enabled in the options, these flags make a null Url
        // fail on write and a JSON null for it fail on read. Without that option the flags change
        // nothing.
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;
        return properties;
    }

    /// <summary>
    /// Writes a TrozoDescargaJson directly, without going through the property descriptors. A null
    /// instance becomes the JSON literal null. Otherwise the output is an object with exactly three
    /// members in fixed order, named by the PropName_ fields.
    /// </summary>
    private void TrozoDescargaJsonSerializeHandler(Utf8JsonWriter writer, global::JalsaTor.Nucleo.TrozoDescargaJson? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteNumber(PropName_indice, value.Indice);
        // WriteNumber throws ArgumentException for NaN and infinities, so a Segundos of
        // double.PositiveInfinity aborts the write at this member.
        writer.WriteNumber(PropName_segundos, value.Segundos);
        // A null Url is written as a JSON null member rather than throwing.
        writer.WriteString(PropName_url, value.Url);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Follows the same steps as Create_TrozoDescargaJson, for the response object that holds a
    /// Usuario and a Derecho.
    /// </summary>
    private JsonTypeInfo<RespuestaYo> Create_RespuestaYo(JsonSerializerOptions options)
    {
        // A runtime converter registered for RespuestaYo takes over here too; in that case
        // RespuestaYoSerializeHandler is never attached.
        if (!TryGetTypeInfoForRuntimeCustomConverter<RespuestaYo>(options, out JsonTypeInfo<RespuestaYo> jsonTypeInfo))
        {
            JsonObjectInfoValues<RespuestaYo> objectInfo = new()
            {
                ObjectCreator = () => new RespuestaYo(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => RespuestaYoPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = () => typeof(RespuestaYo).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = RespuestaYoSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        // Set on both paths, including when a runtime converter supplied the metadata.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Both members are object-typed. Because Converter is null, the converter for each is resolved
    /// from the options by the declared property type, not built in this method.
    /// </summary>
    private static JsonPropertyInfo[] RespuestaYoPropInit(JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[2];

        JsonPropertyInfoValues<Usuario?> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::JalsaTor.Nucleo.RespuestaYo),
            Converter = null,
            Getter = static obj => ((global::JalsaTor.Nucleo.RespuestaYo)obj).Usuario,
            Setter = static (obj, value) => ((global::JalsaTor.Nucleo.RespuestaYo)obj).Usuario = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Usuario",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.RespuestaYo).GetProperty("Usuario", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::JalsaTor.Nucleo.Usuario), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
        // Usuario and Derecho are both flagged non-nullable. With nullable-annotation checking on,
        // a response that holds null in either member fails to serialize, and one read with a JSON
        // null in either fails to deserialize.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        JsonPropertyInfoValues<Derecho?> info1 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::JalsaTor.Nucleo.RespuestaYo),
            Converter = null,
            Getter = static obj => ((global::JalsaTor.Nucleo.RespuestaYo)obj).Derecho,
            Setter = static (obj, value) => ((global::JalsaTor.Nucleo.RespuestaYo)obj).Derecho = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Derecho",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.RespuestaYo).GetProperty("Derecho", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::JalsaTor.Nucleo.Derecho), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        return properties;
    }

    /// <summary>
    /// Writes the response as usuario, then derecho. Each member name is written first and the
    /// nested handler then writes the value, so a null Usuario yields a null value under its name
    /// instead of dropping the member.
    /// </summary>
    private void RespuestaYoSerializeHandler(Utf8JsonWriter writer, RespuestaYo? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WritePropertyName(PropName_usuario);
        // Calls the Usuario fast path directly rather than resolving metadata through the options,
        // so a runtime converter registered for Usuario is not consulted for this nested value.
        this.UsuarioSerializeHandler(writer, value.Usuario);
        writer.WritePropertyName(PropName_derecho);
        // DerechoSerializeHandler must write exactly one JSON value; anything else would leave the
        // object below malformed when it is closed.
        this.DerechoSerializeHandler(writer, value.Derecho);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Cached in _Usuario on first read, in the same way as the other accessors.
    /// </summary>
    public JsonTypeInfo<Nucleo.Usuario> Usuario
    {
        get => _Usuario ??= (JsonTypeInfo<Nucleo.Usuario>)Options.GetTypeInfo(typeof(Nucleo.Usuario));
    }

    private JsonTypeInfo<Nucleo.Usuario> Create_Usuario(JsonSerializerOptions options)
    {
        // When a runtime converter exists for Usuario, it replaces this object metadata.
        // RespuestaYoSerializeHandler still calls UsuarioSerializeHandler directly for the nested
        // value.
        if (!TryGetTypeInfoForRuntimeCustomConverter<Nucleo.Usuario>(options, out JsonTypeInfo<Nucleo.Usuario> jsonTypeInfo))
        {
            JsonObjectInfoValues<Nucleo.Usuario> objectInfo = new()
            {
                ObjectCreator = () => new Nucleo.Usuario(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => UsuarioPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = () => typeof(Nucleo.Usuario).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = UsuarioSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Builds five descriptors in the order Id, Correo, Nombre, Idioma, GuardarTranscripcion. Only
    /// Id and Correo receive non-nullable flags; Nombre and Idioma keep the flags they were created
    /// with.
    /// </summary>
    private static JsonPropertyInfo[] UsuarioPropInit(JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[5];

        JsonPropertyInfoValues<string?> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::JalsaTor.Nucleo.Usuario),
            Converter = null,
            Getter = static obj => ((global::JalsaTor.Nucleo.Usuario)obj).Id,
            Setter = static (obj, value) => ((global::JalsaTor.Nucleo.Usuario)obj).Id = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Id",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.Usuario).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
        // Under nullable-annotation checking, a null Id is rejected both when writing and when
        // reading.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        JsonPropertyInfoValues<string?> info1 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::JalsaTor.Nucleo.Usuario),
            Converter = null,
            Getter = static obj => ((global::JalsaTor.Nucleo.Usuario)obj).Correo,
            Setter = static (obj, value) => ((global::JalsaTor.Nucleo.Usuario)obj).Correo = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Correo",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.Usuario).GetProperty("Correo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        JsonPropertyInfoValues<string?> info2 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::JalsaTor.Nucleo.Usuario),
            Converter = null,
            Getter = static obj => ((global::JalsaTor.Nucleo.Usuario)obj).Nombre,
            Setter = static (obj, value) => ((global::JalsaTor.Nucleo.Usuario)obj).Nombre = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Nombre",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.Usuario).GetProperty("Nombre", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };

        // Unlike Id and Correo, Nombre's nullability flags are not changed here.
        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

        JsonPropertyInfoValues<string?> info3 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::JalsaTor.Nucleo.Usuario),
            Converter = null,
            Getter = static obj => ((global::JalsaTor.Nucleo.Usuario)obj).Idioma,
            Setter = static (obj, value) => ((global::JalsaTor.Nucleo.Usuario)obj).Idioma = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Idioma",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.Usuario).GetProperty("Idioma", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

        // GuardarTranscripcion is a value type, so its setter needs no null-forgiving operator,
        // and a JSON null cannot be stored in it.
        JsonPropertyInfoValues<bool> info4 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::JalsaTor.Nucleo.Usuario),
            Converter = null,
            Getter = static obj => ((global::JalsaTor.Nucleo.Usuario)obj).GuardarTranscripcion,
            Setter = static (obj, value) => ((global::JalsaTor.Nucleo.Usuario)obj).GuardarTranscripcion = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "GuardarTranscripcion",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.Usuario).GetProperty("GuardarTranscripcion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
        return properties;
    }

    /// <summary>
    /// Writes the user as five members in fixed order. Each of the four string writes emits a JSON
    /// null for a null string, and GuardarTranscripcion always appears as a true or false literal.
    /// </summary>
    private void UsuarioSerializeHandler(Utf8JsonWriter writer, global::JalsaTor.Nucleo.Usuario? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_id, value.Id);
        writer.WriteString(PropName_correo, value.Correo);
        writer.WriteString(PropName_nombre, value.Nombre);
        writer.WriteString(PropName_idioma, value.Idioma);
        // Number handling does not affect this member, because it is a boolean.
        writer.WriteBoolean(PropName_guardarTranscripcion, value.GuardarTranscripcion);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Cached in _DictionaryStringString on first read.
    /// </summary>
    public JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> DictionaryStringString
    {
        get => _DictionaryStringString ??= (JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, string>));
    }

    /// <summary>
    /// Builds the dictionary metadata with string keys and string values. New instances come from
    /// the default constructor, so keys read from JSON are compared with the default case-sensitive
    /// string comparer.
    /// </summary>
    private JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> Create_DictionaryStringString(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, string>>(options, out JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, string>> collectionInfo = new()
            {
                ObjectCreator = () => new global::System.Collections.Generic.Dictionary<string, string>(),
                SerializeHandler = DictionaryStringStringSerializeHandler
            };

            // CreateDictionaryInfo is given the dictionary, key and value types explicitly;
            // element converters are resolved from the options, not supplied here.
            jsonTypeInfo = JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, string>, string, string>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// An empty dictionary is written as {} and a null one as null.
    /// </summary>
    private void DictionaryStringStringSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, string>? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // Entries are written in the dictionary's own enumeration order.
        foreach (global::System.Collections.Generic.KeyValuePair<string, string> entry in value)
        {
            // Each key is written exactly as stored, with no naming policy applied in this loop. A
            // null value becomes a JSON null member, and {"a": "x"} round-trips as a single member
            // named a.
            writer.WriteString(entry.Key, entry.Value);
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Cached in _ListAccionActa on first read.
    /// </summary>
    public JsonTypeInfo<global::System.Collections.Generic.List<AccionActa>> ListAccionActa
    {
        get => _ListAccionActa ??= (JsonTypeInfo<global::System.Collections.Generic.List<AccionActa>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<AccionActa>));
    }

    /// <summary>
    /// List metadata whose new instances start empty; elements are appended as they are read.
    /// </summary>
    private JsonTypeInfo<global::System.Collections.Generic.List<AccionActa>> Create_ListAccionActa(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<AccionActa>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<AccionActa>> jsonTypeInfo))
        {
            JsonCollectionInfoValues<global::System.Collections.Generic.List<AccionActa>> collectionInfo = new()
            {
                ObjectCreator = () => new global::System.Collections.Generic.List<AccionActa>(),
                SerializeHandler = ListAccionActaSerializeHandler
            };

            // The element type AccionActa is supplied here, so its converter is resolved from the
            // options when the list is read through metadata.
            jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<AccionActa>, AccionActa>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// A null list is written as null and an empty list as [].
    /// </summary>
    private void ListAccionActaSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<AccionActa>? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        // Loops by index up to Count. Every element, null or not, is passed to
        // AccionActaSerializeHandler, which decides how that element is written; a list of three
        // elements produces exactly three handler calls between the brackets.
        for (var i = 0; i < value.Count; i++)
        {
            this.AccionActaSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Cached in _ListConexionIa on first read. The metadata comes from whatever the options'
    /// resolver returns for List&lt;ConexionIa&gt;, cast to the typed JsonTypeInfo.
    /// </summary>
    public JsonTypeInfo<global::System.Collections.Generic.List<ConexionIa>> ListConexionIa
    {
        get => _ListConexionIa ??= (JsonTypeInfo<global::System.Collections.Generic.List<ConexionIa>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<ConexionIa>));
    }
}
