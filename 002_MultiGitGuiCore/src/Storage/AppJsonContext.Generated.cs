/*
 * Supplies System.Text.Json serialization support for two push settings types. A hand-written
 * writer turns a PushHistoryOptions into a JSON object, writing each string-list property through
 * a shared list writer. A cached property hands out the PushLastUsed type info resolved through
 * Options. Create_PushLastUsed builds that type info from object metadata unless a runtime custom
 * converter takes over.
 */
namespace MultiGitGui.Core.Storage {
    public sealed partial class AppJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver {
        /// <summary>
        /// A null value becomes a JSON null and the method returns at once, so callers may pass
        /// null without checking first.
        /// </summary>
        private void PushHistoryOptionsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::MultiGitGui.Core.Settings.PushHistoryOptions? value) {
            if (value == null) {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // The is-pattern is false when Remotes is null, so its key is left out of the object
            // rather than written as null. Every list below follows the same rule. For example,
            // with Remotes null and TargetBranches holding one branch, only the targetBranches key
            // and a one-item array are written.
            if (value.Remotes is global::System.Collections.Generic.List<string> __valueRemotes) {
                writer.WritePropertyName(PropName_remotes);
                this.ListStringSerializeHandler(writer, __valueRemotes);
            }

            if (value.TargetBranches is global::System.Collections.Generic.List<string> __valueTargetBranches) {
                writer.WritePropertyName(PropName_targetBranches);
                this.ListStringSerializeHandler(writer, __valueTargetBranches);
            }

            if (value.CustomTemplates is global::System.Collections.Generic.List<string> __valueCustomTemplates) {
                writer.WritePropertyName(PropName_customTemplates);
                this.ListStringSerializeHandler(writer, __valueCustomTemplates);
            }

            if (value.Topics is global::System.Collections.Generic.List<string> __valueTopics) {
                writer.WritePropertyName(PropName_topics);
                this.ListStringSerializeHandler(writer, __valueTopics);
            }

            if (value.Reviewers is global::System.Collections.Generic.List<string> __valueReviewers) {
                writer.WritePropertyName(PropName_reviewers);
                this.ListStringSerializeHandler(writer, __valueReviewers);
            }

            if (value.CarbonCopies is global::System.Collections.Generic.List<string> __valueCarbonCopies) {
                writer.WritePropertyName(PropName_carbonCopies);
                this.ListStringSerializeHandler(writer, __valueCarbonCopies);
            }

            if (value.Hashtags is global::System.Collections.Generic.List<string> __valueHashtags) {
                writer.WritePropertyName(PropName_hashtags);
                this.ListStringSerializeHandler(writer, __valueHashtags);
            }

            if (value.Labels is global::System.Collections.Generic.List<string> __valueLabels) {
                writer.WritePropertyName(PropName_labels);
                this.ListStringSerializeHandler(writer, __valueLabels);
            }

            if (value.Messages is global::System.Collections.Generic.List<string> __valueMessages) {
                writer.WritePropertyName(PropName_messages);
                this.ListStringSerializeHandler(writer, __valueMessages);
            }

            if (value.Bases is global::System.Collections.Generic.List<string> __valueBases) {
                writer.WritePropertyName(PropName_bases);
                this.ListStringSerializeHandler(writer, __valueBases);
            }

            if (value.NotifyTo is global::System.Collections.Generic.List<string> __valueNotifyTo) {
                writer.WritePropertyName(PropName_notifyTo);
                this.ListStringSerializeHandler(writer, __valueNotifyTo);
            }

            if (value.NotifyCc is global::System.Collections.Generic.List<string> __valueNotifyCc) {
                writer.WritePropertyName(PropName_notifyCc);
                this.ListStringSerializeHandler(writer, __valueNotifyCc);
            }

            if (value.NotifyBcc is global::System.Collections.Generic.List<string> __valueNotifyBcc) {
                writer.WritePropertyName(PropName_notifyBcc);
                this.ListStringSerializeHandler(writer, __valueNotifyBcc);
            }

            if (value.ExtraOptions is global::System.Collections.Generic.List<string> __valueExtraOptions) {
                writer.WritePropertyName(PropName_extraOptions);
                this.ListStringSerializeHandler(writer, __valueExtraOptions);
            }

            // This closes the object opened by WriteStartObject, so every property above must be
            // fully written before this call.
            writer.WriteEndObject();
        }

        /// <summary>
        /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}" />.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MultiGitGui.Core.Settings.PushLastUsed> PushLastUsed {
            // The ??= caches the first lookup, so later reads skip Options. GetTypeInfo returns
            // the non-generic JsonTypeInfo, so a cast is needed, and the cast throws if the
            // resolved info is for another type.
            get => _PushLastUsed ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MultiGitGui.Core.Settings.PushLastUsed>)Options.GetTypeInfo(typeof(global::MultiGitGui.Core.Settings.PushLastUsed));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MultiGitGui.Core.Settings.PushLastUsed> Create_PushLastUsed(global::System.Text.Json.JsonSerializerOptions options) {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::MultiGitGui.Core.Settings.PushLastUsed> jsonTypeInfo;
            // When the options hold a custom converter for PushLastUsed, jsonTypeInfo comes from
            // that converter and none of the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::MultiGitGui.Core.Settings.PushLastUsed>(options, out jsonTypeInfo)) {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MultiGitGui.Core.Settings.PushLastUsed> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::MultiGitGui.Core.Settings.PushLastUsed> {
                    // With no parameterized constructor creator, reading always builds the object
                    // through this parameterless constructor and then sets its properties.
                    ObjectCreator = static () => new global::MultiGitGui.Core.Settings.PushLastUsed(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (global::System.Text.Json.Serialization.JsonSerializerContext _) => PushLastUsedPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::MultiGitGui.Core.Settings.PushLastUsed).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = PushLastUsedSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::MultiGitGui.Core.Settings.PushLastUsed>(options, objectInfo);
                // A null NumberHandling leaves number handling for this type to the setting on the
                // options.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set on both branches, including the converter branch, so every returned info
            // records this context as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
