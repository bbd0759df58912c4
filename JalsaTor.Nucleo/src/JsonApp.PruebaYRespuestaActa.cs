/*
 * Describes to System.Text.Json, as part of the JsonApp context, how to create, fill and write
 * Derecho, Prueba, RespuestaActa and RespuestaAudioConservado objects. Each public type-info
 * property asks Options for the metadata once and caches it in a backing field. Each Create_
 * method builds object metadata from three pieces: a parameterless constructor, a lazily run
 * property initializer that describes every member for reading, and a serialize handler that
 * writes the object straight to a Utf8JsonWriter. The handlers nest: Derecho writes its Prueba
 * through PruebaSerializeHandler, and RespuestaActa hands its Acta to ActaListaSerializeHandler.
 */
#nullable disable
namespace JalsaTor.Nucleo {
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    
    internal sealed partial class JsonApp : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver {
        /// <summary>
        /// Builds the eight property descriptions for Derecho, used when reading JSON into a
        /// Derecho and when the contract is inspected. Writing goes through
        /// DerechoSerializeHandler, so a property added, removed or reordered here must be changed
        /// there as well.
        /// </summary>
        private static JsonPropertyInfo[] DerechoPropInit(JsonSerializerOptions options) {
            // The array size must match the number of entries filled below. Indexes 0 to 7 follow
            // the order in which DerechoSerializeHandler writes the members.
            var properties = new JsonPropertyInfo[8];

            // Every entry has the same shape. Getter and Setter cast the boxed object back to
            // Derecho, JsonPropertyName is null so the JSON name comes from PropertyName and any
            // naming policy in the options, and AttributeProviderFactory finds the property by
            // reflection only when attributes are requested. That lookup needs the name and the
            // exact property type to match, so renaming Plan or changing its type without editing
            // this string makes GetProperty return null.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaTor.Nucleo.Derecho),
                Converter = null,
                Getter = static obj => ((global::JalsaTor.Nucleo.Derecho)obj).Plan,
                Setter = static (obj, value) => ((global::JalsaTor.Nucleo.Derecho)obj).Plan = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Plan",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.Derecho).GetProperty("Plan", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            // Plan is marked as non-nullable for both reading and writing. When the options
            // enforce nullable annotations, a null Plan is rejected in either direction; otherwise
            // these flags change nothing.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // The int members need no nullability flags because a value type can never hold null.
            // The `value!` in each setter only silences compiler warnings and has no effect at run
            // time.
            var info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaTor.Nucleo.Derecho),
                Converter = null,
                Getter = static obj => ((global::JalsaTor.Nucleo.Derecho)obj).SegundosIncluidos,
                Setter = static (obj, value) => ((global::JalsaTor.Nucleo.Derecho)obj).SegundosIncluidos = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SegundosIncluidos",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.Derecho).GetProperty("SegundosIncluidos", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaTor.Nucleo.Derecho),
                Converter = null,
                Getter = static obj => ((global::JalsaTor.Nucleo.Derecho)obj).SegundosUsados,
                Setter = static (obj, value) => ((global::JalsaTor.Nucleo.Derecho)obj).SegundosUsados = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SegundosUsados",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.Derecho).GetProperty("SegundosUsados", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaTor.Nucleo.Derecho),
                Converter = null,
                Getter = static obj => ((global::JalsaTor.Nucleo.Derecho)obj).SegundosExtra,
                Setter = static (obj, value) => ((global::JalsaTor.Nucleo.Derecho)obj).SegundosExtra = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SegundosExtra",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.Derecho).GetProperty("SegundosExtra", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            // Funciones is a List<string>. When reading, the list is built from the JSON array and
            // then given to the setter. When writing, DerechoSerializeHandler passes it to
            // ListStringSerializeHandler rather than writing the elements inline.
            var info4 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaTor.Nucleo.Derecho),
                Converter = null,
                Getter = static obj => ((global::JalsaTor.Nucleo.Derecho)obj).Funciones,
                Setter = static (obj, value) => ((global::JalsaTor.Nucleo.Derecho)obj).Funciones = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Funciones",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.Derecho).GetProperty("Funciones", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            // Like Plan, Funciones is declared non-nullable in both directions. A null list counts
            // as a violation only when the options enforce nullable annotations.
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            // Prueba is a nested object with its own metadata from Create_Prueba. No nullability
            // flags are set on it, so a JSON null is accepted here even when annotations are
            // enforced.
            var info5 = new JsonPropertyInfoValues<global::JalsaTor.Nucleo.Prueba>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaTor.Nucleo.Derecho),
                Converter = null,
                Getter = static obj => ((global::JalsaTor.Nucleo.Derecho)obj).Prueba,
                Setter = static (obj, value) => ((global::JalsaTor.Nucleo.Derecho)obj).Prueba = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Prueba",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.Derecho).GetProperty("Prueba", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::JalsaTor.Nucleo.Prueba), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            // SegundosQuedan has a getter but Setter is null. It therefore appears in the output,
            // but when reading, the JSON value cannot be assigned back. Whatever Derecho's getter
            // computes or stores decides the value after a round trip.
            var info6 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaTor.Nucleo.Derecho),
                Converter = null,
                Getter = static obj => ((global::JalsaTor.Nucleo.Derecho)obj).SegundosQuedan,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SegundosQuedan",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.Derecho).GetProperty("SegundosQuedan", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };

            // This entry sits at index 6, matching its place in the write order: after Prueba and
            // before EsPro.
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            // EsPro is read-only like SegundosQuedan. It is written as a JSON boolean and cannot
            // be set from incoming JSON.
            var info7 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaTor.Nucleo.Derecho),
                Converter = null,
                Getter = static obj => ((global::JalsaTor.Nucleo.Derecho)obj).EsPro,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "EsPro",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.Derecho).GetProperty("EsPro", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);
            // The returned array is taken as the complete member list. A member left out here
            // cannot be read from JSON, even if the serialize handler writes it.
            return properties;
        }

        /// <summary>
        /// Writes a Derecho using the cached PropName_ names, without going through the property
        /// metadata. The members come out in a fixed order: Plan, SegundosIncluidos,
        /// SegundosUsados, SegundosExtra, Funciones, Prueba, SegundosQuedan, EsPro.
        /// </summary>
        private void DerechoSerializeHandler(Utf8JsonWriter writer, global::JalsaTor.Nucleo.Derecho? value) {
            // A null Derecho becomes the JSON literal null rather than an empty object. This lets
            // the handler be called for a nested member or a list element that is missing.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // For example, a Derecho with SegundosIncluidos 3600, SegundosUsados 1200 and
            // SegundosExtra 0 gives three consecutive numeric members, 3600, 1200 and 0, right
            // after Plan.
            writer.WriteStartObject();
            writer.WriteString(PropName_plan, value.Plan);
            writer.WriteNumber(PropName_segundosIncluidos, value.SegundosIncluidos);
            writer.WriteNumber(PropName_segundosUsados, value.SegundosUsados);
            writer.WriteNumber(PropName_segundosExtra, value.SegundosExtra);
            // A nested value is written in two steps: the property name first, then a handler that
            // writes the value. This lets the nested handler emit either an object, an array or
            // null at the current position.
            writer.WritePropertyName(PropName_funciones);
            ListStringSerializeHandler(writer, value.Funciones);
            // PruebaSerializeHandler writes null itself when value.Prueba is null, so the member
            // is always present in the output, even when empty.
            writer.WritePropertyName(PropName_prueba);
            PruebaSerializeHandler(writer, value.Prueba);
            // The two read-only members are written from their getters. Their presence in the
            // output does not mean they can be read back.
            writer.WriteNumber(PropName_segundosQuedan, value.SegundosQuedan);
            writer.WriteBoolean(PropName_esPro, value.EsPro);
            writer.WriteEndObject();
        }

        /// <summary>The <see cref="global::JalsaTor.Nucleo.Prueba"/> type metadata.</summary>
        public JsonTypeInfo<global::JalsaTor.Nucleo.Prueba> Prueba => _Prueba ??= (JsonTypeInfo<global::JalsaTor.Nucleo.Prueba>)Options.GetTypeInfo(typeof(global::JalsaTor.Nucleo.Prueba));

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        private JsonTypeInfo<global::JalsaTor.Nucleo.Prueba> Create_Prueba(JsonSerializerOptions options) {
            // If the options hold a converter for Prueba added at run time, that converter's
            // metadata is used as is and the object description below is skipped. In that case the
            // PruebaSerializeHandler fast path is not used for Prueba.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::JalsaTor.Nucleo.Prueba>(options, out JsonTypeInfo<global::JalsaTor.Nucleo.Prueba> jsonTypeInfo)) {
                // ObjectCreator makes an empty Prueba that reading then fills member by member
                // through the setters from PruebaPropInit. No constructor-parameter metadata is
                // given, because the parameterless constructor is the only one used.
                JsonObjectInfoValues<global::JalsaTor.Nucleo.Prueba> objectInfo = new JsonObjectInfoValues<global::JalsaTor.Nucleo.Prueba>
                {
                    // Reading a Prueba needs a reachable parameterless constructor.
                    // ConstructorAttributeProviderFactory below looks it up with an empty
                    // parameter-type list.
                    ObjectCreator = static () => new global::JalsaTor.Nucleo.Prueba(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => PruebaPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.Prueba).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, global::System.Type.DefaultBinder, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = PruebaSerializeHandler
                };

                // PropertyMetadataInitializer ignores its argument and captures the options passed
                // to Create_Prueba. PruebaPropInit therefore runs with those options whenever the
                // library first needs the member list.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::JalsaTor.Nucleo.Prueba>(options, objectInfo);
                // A null NumberHandling sets no number rule at the type level, so Prueba's ints
                // follow whatever the options or the individual properties say.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set in both branches, so even the metadata from a runtime converter is recorded as
            // coming from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the four Prueba members used when reading. They must stay in step with
        /// PruebaSerializeHandler, which writes Estado, Reuniones, Usadas and Quedan in that order.
        /// </summary>
        private static JsonPropertyInfo[] PruebaPropInit(JsonSerializerOptions options) {
            // Four entries: one string and three ints. All of them have setters, so every member
            // Prueba writes can be read back, unlike the read-only members of Derecho.
            var properties = new JsonPropertyInfo[4];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaTor.Nucleo.Prueba),
                Converter = null,
                Getter = static obj => ((global::JalsaTor.Nucleo.Prueba)obj).Estado,
                Setter = static (obj, value) => ((global::JalsaTor.Nucleo.Prueba)obj).Estado = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Estado",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.Prueba).GetProperty("Estado", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Estado, like Derecho.Plan, is flagged non-nullable in both directions. It is only
            // checked when the options enforce nullable annotations.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Reuniones, Usadas and Quedan are plain ints with both accessors, so they round-trip
            // unchanged. For example, 10, 4 and 6 are written and read back as 10, 4 and 6, and
            // nothing here checks that they add up.
            var info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaTor.Nucleo.Prueba),
                Converter = null,
                Getter = static obj => ((global::JalsaTor.Nucleo.Prueba)obj).Reuniones,
                Setter = static (obj, value) => ((global::JalsaTor.Nucleo.Prueba)obj).Reuniones = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Reuniones",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.Prueba).GetProperty("Reuniones", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaTor.Nucleo.Prueba),
                Converter = null,
                Getter = static obj => ((global::JalsaTor.Nucleo.Prueba)obj).Usadas,
                Setter = static (obj, value) => ((global::JalsaTor.Nucleo.Prueba)obj).Usadas = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Usadas",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.Prueba).GetProperty("Usadas", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaTor.Nucleo.Prueba),
                Converter = null,
                Getter = static obj => ((global::JalsaTor.Nucleo.Prueba)obj).Quedan,
                Setter = static (obj, value) => ((global::JalsaTor.Nucleo.Prueba)obj).Quedan = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Quedan",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.Prueba).GetProperty("Quedan", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            return properties;
        }

        /// <summary>
        /// Writes a Prueba directly with the cached PropName_ names. It is called as the top-level
        /// handler for Prueba and also from DerechoSerializeHandler for Derecho.Prueba.
        /// </summary>
        private void PruebaSerializeHandler(Utf8JsonWriter writer, global::JalsaTor.Nucleo.Prueba? value) {
            // A null Prueba is written as a JSON null, which is how a Derecho without a Prueba
            // still gets a Prueba member.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // The member order must match what readers of this JSON expect. The order used here is
            // Estado, Reuniones, Usadas, Quedan.
            writer.WriteStartObject();
            writer.WriteString(PropName_estado, value.Estado);
            writer.WriteNumber(PropName_reuniones, value.Reuniones);
            writer.WriteNumber(PropName_usadas, value.Usadas);
            writer.WriteNumber(PropName_quedan, value.Quedan);
            writer.WriteEndObject();
        }

        /// <summary>The <see cref="global::JalsaTor.Nucleo.RespuestaActa"/> type metadata.</summary>
        public JsonTypeInfo<global::JalsaTor.Nucleo.RespuestaActa> RespuestaActa => _RespuestaActa ??= (JsonTypeInfo<global::JalsaTor.Nucleo.RespuestaActa>)Options.GetTypeInfo(typeof(global::JalsaTor.Nucleo.RespuestaActa));

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        private JsonTypeInfo<global::JalsaTor.Nucleo.RespuestaActa> Create_RespuestaActa(JsonSerializerOptions options) {
            // As with Prueba, a converter registered in the options at run time takes over, and
            // the object metadata is built only when there is none.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::JalsaTor.Nucleo.RespuestaActa>(options, out JsonTypeInfo<global::JalsaTor.Nucleo.RespuestaActa> jsonTypeInfo)) {
                JsonObjectInfoValues<global::JalsaTor.Nucleo.RespuestaActa> objectInfo = new JsonObjectInfoValues<global::JalsaTor.Nucleo.RespuestaActa>
                {
                    // RespuestaActa is created empty, and its one member is set afterwards through
                    // the setter described in RespuestaActaPropInit.
                    ObjectCreator = static () => new global::JalsaTor.Nucleo.RespuestaActa(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RespuestaActaPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.RespuestaActa).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, global::System.Type.DefaultBinder, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = RespuestaActaSerializeHandler
                };

                // The member list comes from RespuestaActaPropInit, run lazily with the options
                // captured from this call.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::JalsaTor.Nucleo.RespuestaActa>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// RespuestaActa has a single member, Acta, of type ActaLista. Its metadata is resolved
        /// separately through the same options.
        /// </summary>
        private static JsonPropertyInfo[] RespuestaActaPropInit(JsonSerializerOptions options) {
            // Only one entry, so an Acta member in incoming JSON is the only thing read into a
            // RespuestaActa.
            var properties = new JsonPropertyInfo[1];

            var info0 = new JsonPropertyInfoValues<global::JalsaTor.Nucleo.ActaLista>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaTor.Nucleo.RespuestaActa),
                Converter = null,
                Getter = static obj => ((global::JalsaTor.Nucleo.RespuestaActa)obj).Acta,
                Setter = static (obj, value) => ((global::JalsaTor.Nucleo.RespuestaActa)obj).Acta = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Acta",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.RespuestaActa).GetProperty("Acta", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::JalsaTor.Nucleo.ActaLista), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Acta is declared non-nullable for reading and writing. A JSON null for it is
            // rejected only when the options enforce nullable annotations.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            return properties;
        }

        /// <summary>
        /// Wraps the ActaLista in an object with one Acta member. A null RespuestaActa is written
        /// as a JSON null instead of an object.
        /// </summary>
        private void RespuestaActaSerializeHandler(Utf8JsonWriter writer, global::JalsaTor.Nucleo.RespuestaActa? value) {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The property name is written here, and ActaListaSerializeHandler writes the value,
            // including a null value, at that position.
            writer.WritePropertyName(PropName_acta);
            ActaListaSerializeHandler(writer, value.Acta);
            writer.WriteEndObject();
        }

        /// <summary>The <see cref="global::JalsaTor.Nucleo.RespuestaAudioConservado"/> type metadata.</summary>
        public JsonTypeInfo<global::JalsaTor.Nucleo.RespuestaAudioConservado> RespuestaAudioConservado => _RespuestaAudioConservado ??= (JsonTypeInfo<global::JalsaTor.Nucleo.RespuestaAudioConservado>)Options.GetTypeInfo(typeof(global::JalsaTor.Nucleo.RespuestaAudioConservado));

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        private JsonTypeInfo<global::JalsaTor.Nucleo.RespuestaAudioConservado> Create_RespuestaAudioConservado(JsonSerializerOptions options) {
            // The same pattern as the other Create_ methods: a runtime converter from the options
            // wins over the object description built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::JalsaTor.Nucleo.RespuestaAudioConservado>(options, out JsonTypeInfo<global::JalsaTor.Nucleo.RespuestaAudioConservado> jsonTypeInfo)) {
                JsonObjectInfoValues<global::JalsaTor.Nucleo.RespuestaAudioConservado> objectInfo = new JsonObjectInfoValues<global::JalsaTor.Nucleo.RespuestaAudioConservado>
                {
                    // RespuestaAudioConservado also needs a reachable parameterless constructor,
                    // because the metadata is given no constructor parameters.
                    ObjectCreator = static () => new global::JalsaTor.Nucleo.RespuestaAudioConservado(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RespuestaAudioConservadoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::JalsaTor.Nucleo.RespuestaAudioConservado).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, global::System.Type.DefaultBinder, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = RespuestaAudioConservadoSerializeHandler
                };

                // The object metadata points at RespuestaAudioConservadoPropInit for reading and
                // RespuestaAudioConservadoSerializeHandler for the direct write path. Both must
                // describe the same members.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::JalsaTor.Nucleo.RespuestaAudioConservado>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the origin of the metadata in either branch, matching the
            // other Create_ methods.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#nullable restore
