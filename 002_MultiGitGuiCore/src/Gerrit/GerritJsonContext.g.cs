#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
namespace MultiGitGui.Core.Gerrit
{
    /// <summary>
    /// Provides a JsonSerializerContext that can be used to serialize and deserialize MultiGitGui.Core.Gerrit types.
    /// </summary>
    public sealed partial class GerritJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MultiGitGui.Core.Gerrit.GerritRevisionInfo> Create_GerritRevisionInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MultiGitGui.Core.Gerrit.GerritRevisionInfo>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MultiGitGui.Core.Gerrit.GerritRevisionInfo> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MultiGitGui.Core.Gerrit.GerritRevisionInfo>
                {
                    ObjectCreator = static () => new global::MultiGitGui.Core.Gerrit.GerritRevisionInfo(),
                    PropertyMetadataInitializer = _ => GerritRevisionInfoPropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::MultiGitGui.Core.Gerrit.GerritRevisionInfo).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = GerritRevisionInfoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MultiGitGui.Core.Gerrit.GerritRevisionInfo>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] GerritRevisionInfoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MultiGitGui.Core.Gerrit.GerritRevisionInfo),
                Converter = null,
                Getter = static obj => ((global::MultiGitGui.Core.Gerrit.GerritRevisionInfo)obj).Number,
                Setter = static (obj, value) => ((global::MultiGitGui.Core.Gerrit.GerritRevisionInfo)obj).Number = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Number",
                JsonPropertyName = "_number",
                AttributeProviderFactory = static () => typeof(global::MultiGitGui.Core.Gerrit.GerritRevisionInfo).GetProperty("Number", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MultiGitGui.Core.Gerrit.GerritRevisionInfo),
                Converter = null,
                Getter = static obj => ((global::MultiGitGui.Core.Gerrit.GerritRevisionInfo)obj).Ref,
                Setter = static (obj, value) => ((global::MultiGitGui.Core.Gerrit.GerritRevisionInfo)obj).Ref = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ref",
                JsonPropertyName = "ref",
                AttributeProviderFactory = static () => typeof(global::MultiGitGui.Core.Gerrit.GerritRevisionInfo).GetProperty("Ref", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::MultiGitGui.Core.Gerrit.GerritCommitInfo>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MultiGitGui.Core.Gerrit.GerritRevisionInfo),
                Converter = null,
                Getter = static obj => ((global::MultiGitGui.Core.Gerrit.GerritRevisionInfo)obj).Commit,
                Setter = static (obj, value) => ((global::MultiGitGui.Core.Gerrit.GerritRevisionInfo)obj).Commit = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Commit",
                JsonPropertyName = "commit",
                AttributeProviderFactory = static () => typeof(global::MultiGitGui.Core.Gerrit.GerritRevisionInfo).GetProperty("Commit", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::MultiGitGui.Core.Gerrit.GerritCommitInfo), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::MultiGitGui.Core.Gerrit.GerritCommitInfo>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritFetchInfo>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MultiGitGui.Core.Gerrit.GerritRevisionInfo),
                Converter = null,
                Getter = static obj => ((global::MultiGitGui.Core.Gerrit.GerritRevisionInfo)obj).Fetch,
                Setter = static (obj, value) => ((global::MultiGitGui.Core.Gerrit.GerritRevisionInfo)obj).Fetch = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Fetch",
                JsonPropertyName = "fetch",
                AttributeProviderFactory = static () => typeof(global::MultiGitGui.Core.Gerrit.GerritRevisionInfo).GetProperty("Fetch", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritFetchInfo>), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritFetchInfo>>(options, info3);

            return properties;
        }

        private void GerritRevisionInfoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MultiGitGui.Core.Gerrit.GerritRevisionInfo? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }


            writer.WriteStartObject();

            writer.WriteNumber(PropName__number, value.Number);

            string? __value_Ref = value.Ref;
            if (__value_Ref != null)
            {
                writer.WriteString(PropName_ref, __value_Ref);
            }

            global::MultiGitGui.Core.Gerrit.GerritCommitInfo? __value_Commit = value.Commit;
            if (__value_Commit != null)
            {
                writer.WritePropertyName(PropName_commit);
                GerritCommitInfoSerializeHandler(writer, __value_Commit);
            }

            global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritFetchInfo>? __value_Fetch = value.Fetch;
            if (__value_Fetch != null)
            {
                writer.WritePropertyName(PropName_fetch);
                DictionaryStringGerritFetchInfoSerializeHandler(writer, __value_Fetch);
            }

            writer.WriteEndObject();
        }
        /// <summary>
        /// The JsonTypeInfo for global::MultiGitGui.Core.Gerrit.GerritSubmitInput.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MultiGitGui.Core.Gerrit.GerritSubmitInput> GerritSubmitInput
        {
            get => _GerritSubmitInput ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MultiGitGui.Core.Gerrit.GerritSubmitInput>)Options.GetTypeInfo(typeof(global::MultiGitGui.Core.Gerrit.GerritSubmitInput));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MultiGitGui.Core.Gerrit.GerritSubmitInput> Create_GerritSubmitInput(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MultiGitGui.Core.Gerrit.GerritSubmitInput>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MultiGitGui.Core.Gerrit.GerritSubmitInput> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MultiGitGui.Core.Gerrit.GerritSubmitInput>
                {
                    ObjectCreator = static () => new global::MultiGitGui.Core.Gerrit.GerritSubmitInput(),
                    PropertyMetadataInitializer = _ => GerritSubmitInputPropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::MultiGitGui.Core.Gerrit.GerritSubmitInput).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = GerritSubmitInputSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MultiGitGui.Core.Gerrit.GerritSubmitInput>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] GerritSubmitInputPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::MultiGitGui.Core.Gerrit.GerritSubmitInput),
                Converter = null,
                Getter = static obj => ((global::MultiGitGui.Core.Gerrit.GerritSubmitInput)obj).WaitForMerge,
                Setter = static (obj, value) => ((global::MultiGitGui.Core.Gerrit.GerritSubmitInput)obj).WaitForMerge = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WaitForMerge",
                JsonPropertyName = "wait_for_merge",
                AttributeProviderFactory = static () => typeof(global::MultiGitGui.Core.Gerrit.GerritSubmitInput).GetProperty("WaitForMerge", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            return properties;
        }

        private void GerritSubmitInputSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MultiGitGui.Core.Gerrit.GerritSubmitInput? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }


            writer.WriteStartObject();

            writer.WriteBoolean(PropName_wait_for_merge, value.WaitForMerge);

            writer.WriteEndObject();
        }
        /// <summary>
        /// The JsonTypeInfo for global::System.Collections.Generic.Dictionary&lt;string, global::MultiGitGui.Core.Gerrit.GerritFetchInfo&gt;.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritFetchInfo>> DictionaryStringGerritFetchInfo
        {
            get => _DictionaryStringGerritFetchInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritFetchInfo>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritFetchInfo>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritFetchInfo>> Create_DictionaryStringGerritFetchInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritFetchInfo>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritFetchInfo>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritFetchInfo>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritFetchInfo>(),
                    SerializeHandler = DictionaryStringGerritFetchInfoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritFetchInfo>, string, global::MultiGitGui.Core.Gerrit.GerritFetchInfo>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void DictionaryStringGerritFetchInfoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritFetchInfo>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach (var entry in value)
            {
                writer.WritePropertyName(entry.Key);
                GerritFetchInfoSerializeHandler(writer, entry.Value);
            }
            writer.WriteEndObject();
        }
        /// <summary>
        /// The JsonTypeInfo for global::System.Collections.Generic.Dictionary&lt;string, global::MultiGitGui.Core.Gerrit.GerritLabelInfo&gt;.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritLabelInfo>> DictionaryStringGerritLabelInfo
        {
            get => _DictionaryStringGerritLabelInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritLabelInfo>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritLabelInfo>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritLabelInfo>> Create_DictionaryStringGerritLabelInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritLabelInfo>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritLabelInfo>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritLabelInfo>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritLabelInfo>(),
                    SerializeHandler = DictionaryStringGerritLabelInfoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritLabelInfo>, string, global::MultiGitGui.Core.Gerrit.GerritLabelInfo>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void DictionaryStringGerritLabelInfoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritLabelInfo>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach (var entry in value)
            {
                writer.WritePropertyName(entry.Key);
                GerritLabelInfoSerializeHandler(writer, entry.Value);
            }
            writer.WriteEndObject();
        }
        /// <summary>
        /// The JsonTypeInfo for global::System.Collections.Generic.Dictionary&lt;string, global::MultiGitGui.Core.Gerrit.GerritReviewerResult&gt;.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritReviewerResult>> DictionaryStringGerritReviewerResult
        {
            get => _DictionaryStringGerritReviewerResult ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritReviewerResult>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritReviewerResult>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritReviewerResult>> Create_DictionaryStringGerritReviewerResult(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritReviewerResult>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritReviewerResult>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritReviewerResult>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritReviewerResult>(),
                    SerializeHandler = DictionaryStringGerritReviewerResultSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritReviewerResult>, string, global::MultiGitGui.Core.Gerrit.GerritReviewerResult>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void DictionaryStringGerritReviewerResultSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritReviewerResult>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach (var entry in value)
            {
                writer.WritePropertyName(entry.Key);
                GerritReviewerResultSerializeHandler(writer, entry.Value);
            }
            writer.WriteEndObject();
        }
        /// <summary>
        /// The JsonTypeInfo for global::System.Collections.Generic.Dictionary&lt;string, global::MultiGitGui.Core.Gerrit.GerritRevisionInfo&gt;.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritRevisionInfo>> DictionaryStringGerritRevisionInfo
        {
            get => _DictionaryStringGerritRevisionInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritRevisionInfo>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritRevisionInfo>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritRevisionInfo>> Create_DictionaryStringGerritRevisionInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritRevisionInfo>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritRevisionInfo>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritRevisionInfo>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritRevisionInfo>(),
                    SerializeHandler = DictionaryStringGerritRevisionInfoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritRevisionInfo>, string, global::MultiGitGui.Core.Gerrit.GerritRevisionInfo>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void DictionaryStringGerritRevisionInfoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, global::MultiGitGui.Core.Gerrit.GerritRevisionInfo>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach (var entry in value)
            {
                writer.WritePropertyName(entry.Key);
                GerritRevisionInfoSerializeHandler(writer, entry.Value);
            }
            writer.WriteEndObject();
        }
        /// <summary>
        /// The JsonTypeInfo for global::System.Collections.Generic.Dictionary&lt;string, global::System.Collections.Generic.List&lt;global::MultiGitGui.Core.Gerrit.GerritAccountInfo&gt;&gt;.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::MultiGitGui.Core.Gerrit.GerritAccountInfo>>> DictionaryStringListGerritAccountInfo
        {
            get => _DictionaryStringListGerritAccountInfo ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::MultiGitGui.Core.Gerrit.GerritAccountInfo>>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::MultiGitGui.Core.Gerrit.GerritAccountInfo>>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::MultiGitGui.Core.Gerrit.GerritAccountInfo>>> Create_DictionaryStringListGerritAccountInfo(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::MultiGitGui.Core.Gerrit.GerritAccountInfo>>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::MultiGitGui.Core.Gerrit.GerritAccountInfo>>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::MultiGitGui.Core.Gerrit.GerritAccountInfo>>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::MultiGitGui.Core.Gerrit.GerritAccountInfo>>(),
                    SerializeHandler = DictionaryStringListGerritAccountInfoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::MultiGitGui.Core.Gerrit.GerritAccountInfo>>, string, global::System.Collections.Generic.List<global::MultiGitGui.Core.Gerrit.GerritAccountInfo>>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void DictionaryStringListGerritAccountInfoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::MultiGitGui.Core.Gerrit.GerritAccountInfo>>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach (var entry in value)
            {
                writer.WritePropertyName(entry.Key);
                ListGerritAccountInfoSerializeHandler(writer, entry.Value);
            }
            writer.WriteEndObject();
        }
    }
}
