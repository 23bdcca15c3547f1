/*
 * Keeps, in protobuf-net form, the settings that shape work units along with the mod version and
 * storage schema a world was created under. CreateFromCurrentConfig snapshots the current config
 * files, and the other methods build such a snapshot or read the files again.
 * BackfillFieldsFromOlderBuild copies current values into fields an older save left at 0 or null.
 * IsFromIncompatibleOlderVersion refuses saves by schema number or mod version, ToDefiningValues
 * turns the record back into config values, and CheckAgainstCurrentConfig lists each stored
 * setting that differs from the files.
 */
using ProtoBuf;
using System.Collections.Generic;
using Watersheds.Config;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.WorkQueue
{
    /// <summary>
    /// Saves the work-unit-defining config values a world was generated with, so the world is not
    /// silently worked on with different settings.
    ///
    /// Checks, in order:
    /// 1. A world built by an older, incompatible version of Watersheds cannot be worked on at all
    ///    (see <see cref="OLDEST_COMPATIBLE_MOD_VERSION"/>).
    /// 2. The work-unit-defining values below are compared against the current configs
    ///    (see <see cref="CheckAgainstCurrentConfig"/>). Changing any of them would make chunks
    ///    generated before vs. after the change disagree.
    /// </summary>
    [ProtoContract]
    public class WorkUnitWorldConfig
    {
        /// <summary>
        /// Oldest mod version whose saves this mod version can read. Bump this whenever a change is
        /// breaking enough that saves made with older versions should be refused.
        /// </summary>
        public const string OLDEST_COMPATIBLE_MOD_VERSION = "7.0.0";





        /// <summary>
        /// The ProtoMember numbers identify each field in stored saves, so renumbering one makes
        /// existing saves load its value into another property or drop it. This value is compared
        /// against FlowStageIterationsPerChunk in FlowSimulationConfig.json.
        /// </summary>
        [ProtoMember(1)]
        public int FlowIterations { get; set; }

        /// <summary>
        /// Compared against MaxStreamLength in StreamGenerationConfig.json.
        /// </summary>
        [ProtoMember(2)]
        public int PathingIterations { get; set; }

        /// <summary>
        /// Compared against StreamConflictChainDepth in StreamPathingConfig.json.
        /// </summary>
        [ProtoMember(3)]
        public int ValidationRestarts { get; set; }

        /// <summary>
        /// Compared against PressureTowardsDrainRadiusInChunks in FlowSimulationConfig.json.
        /// </summary>
        [ProtoMember(4)]
        public int DrainSearchRadius { get; set; }

        /// <summary>
        /// CreateFromCurrentConfig always writes these first five fields and
        /// CheckAgainstCurrentConfig always compares them, with no "not stored" fallback.
        /// </summary>
        [ProtoMember(5)]
        public int StreamTerrainInfluenceRadius { get; set; }

        // 0 on worlds stored by earlier versions: BackfillFieldsFromOlderBuild fills these in from
        // the configs.

        /// <summary>
        /// BufferBetweenStreams + 1, so 0 is distinguishable as "not stored".
        /// </summary>
        [ProtoMember(7)]
        public int BufferBetweenStreamsPlusOne { get; set; }

        /// <summary>
        /// MassiveStreamsState ENUM (Regular = 1, Massive = 2) so 0 is distinguishable as
        /// "not stored".
        /// </summary>
        [ProtoMember(8)]
        public int MassiveStreamsState { get; set; }

        /// <summary>
        /// The mod version that created the save. Combined with
        /// <see cref="OLDEST_COMPATIBLE_MOD_VERSION"/> to decide whether this save can be worked on at all.
        /// Null on saves made before this field existed — those are not refused on this check.
        /// </summary>
        [ProtoMember(9)]
        public string CreatedWithModVersion { get; set; }

        /// <summary>
        /// The storage schema version the world was stored with.
        /// 0 means "not stored"; any stored value below 11 is refused.
        /// </summary>
        [ProtoMember(10)]
        public int StorageSchemaVersion { get; set; }

        /// <summary>
        /// protobuf-net creates instances through this parameterless constructor before filling in
        /// stored fields; fields absent from the data keep their default 0 or null.
        /// </summary>
        public WorkUnitWorldConfig()
        {
        }

        /// <summary>
        /// Reads the work-unit-defining values from the current configs via
        /// <see cref="WatershedsConfigAccess.ReadWorkUnitDefiningFromConfigFiles"/> — no
        /// mod-system instance needed.
        /// </summary>
        public static WorkUnitWorldConfig CreateFromCurrentConfig()
        {
            // The config files are read on every call; nothing here caches them.
            WorkUnitDefiningValues config = WatershedsConfigAccess.ReadWorkUnitDefiningFromConfigFiles();
            // The buffer is stored plus one (a buffer of 2 becomes 3), the massive flag as 2 or 1,
            // and the schema as 11, the number IsFromIncompatibleOlderVersion accepts. For any
            // buffer of 0 or more, these fields therefore differ from the 0 an older save leaves.
            return new WorkUnitWorldConfig
            {
                FlowIterations = config.FlowIterations,
                PathingIterations = config.PathingIterations,
                ValidationRestarts = config.ValidationRestarts,
                DrainSearchRadius = config.DrainSearchRadius,
                StreamTerrainInfluenceRadius = config.StreamTerrainInfluenceRadius,
                BufferBetweenStreamsPlusOne = config.BufferBetweenStreams + 1,
                MassiveStreamsState = config.MassiveStreamsEnabled
                    ? (int)StreamGenerationConfig.StreamBehaviorState.Massive
                    : (int)StreamGenerationConfig.StreamBehaviorState.Regular,
                CreatedWithModVersion = WatershedsMod.ModVersion,
                StorageSchemaVersion = 11
            };
        }

        /// <summary>
        /// Fills fields that were not stored by older builds (buffer between streams, massive
        /// streams state, storage schema version, creating mod version) from the current configs.
        /// </summary>
        /// <returns>True if anything was backfilled.</returns>
        public bool BackfillFieldsFromOlderBuild()
        {
            // The full current snapshot is built even when nothing turns out to be missing.
            WorkUnitWorldConfig currentConfigValues = CreateFromCurrentConfig();
            bool backfilled = false;

            // Only fields still at 0 or empty are touched, and stored values are kept even if the
            // config now differs. Backfilled fields then count as stored, so
            // CheckAgainstCurrentConfig reports any later change to them.
            if (BufferBetweenStreamsPlusOne == 0)
            {
                BufferBetweenStreamsPlusOne = currentConfigValues.BufferBetweenStreamsPlusOne;
                backfilled = true;
            }
            if (MassiveStreamsState == 0)
            {
                MassiveStreamsState = currentConfigValues.MassiveStreamsState;
                backfilled = true;
            }
            // A backfilled schema of 11 passes the schema test in IsFromIncompatibleOlderVersion,
            // just as the unstored 0 did.
            if (StorageSchemaVersion == 0)
            {
                StorageSchemaVersion = currentConfigValues.StorageSchemaVersion;
                backfilled = true;
            }
            // The version is filled only when the running mod reports a non-empty version;
            // otherwise the field stays empty and the version test keeps skipping it.
            if (string.IsNullOrEmpty(CreatedWithModVersion) && !string.IsNullOrEmpty(currentConfigValues.CreatedWithModVersion))
            {
                CreatedWithModVersion = currentConfigValues.CreatedWithModVersion;
                backfilled = true;
            }

            // True when at least one field changed, so the record now differs from what was
            // loaded.
            return backfilled;
        }

        /// <returns>True if this world was made by a Watersheds version too old to work on.</returns>
        public bool IsFromIncompatibleOlderVersion(out string detail)
        {
           
            int storageSchemaVersion = StorageSchemaVersion;

            // 0 means the schema was never stored and is not refused, but any stored value from 1
            // to 10 is: 10 gives "The save schema is at 10, current Watersheds version uses 11".
            if (storageSchemaVersion != 0 && storageSchemaVersion < 11)
            {
                detail = "The save schema is at "+ StorageSchemaVersion + ", current Watersheds version uses "+11;
                return true;
            }

            // An empty or null creating version passes; detail is null on every path that returns
            // false.
            if (string.IsNullOrEmpty(CreatedWithModVersion))
            {
                detail = null;
                return false;
            }
            // GameVersion.IsLowerVersionThan compares the two version strings. A save made with
            // "6.3.0" is refused against "7.0.0", while one made with "7.0.0" itself is accepted.
            if (Vintagestory.API.Config.GameVersion.IsLowerVersionThan(CreatedWithModVersion, OLDEST_COMPATIBLE_MOD_VERSION))
            {
                detail = "The save was made with Watersheds " + CreatedWithModVersion + ", current Watersheds " +
                         "version only reads saves made with " + OLDEST_COMPATIBLE_MOD_VERSION + " or newer";
                return true;
            }
            detail = null;
            return false;
        }

        /// <summary>
        /// The fields as a <see cref="WorkUnitDefiningValues"/> struct.
        /// </summary>
        /// <remarks>
        /// A buffer or massive-streams field that was not stored (0) falls back to the current
        /// config value.
        /// </remarks>
        public WorkUnitDefiningValues ToDefiningValues()
        {
            // Read on every call, even when both fallback fields are stored.
            WorkUnitDefiningValues defaults = WatershedsConfigAccess.ReadWorkUnitDefiningFromConfigFiles();
            // Reverses the encodings: a stored buffer of 3 gives 2, and massive state 2 gives true
            // while any other nonzero state gives false. A 0 in either field is replaced by the
            // current config value.
            return new WorkUnitDefiningValues(
                FlowIterations,
                PathingIterations,
                ValidationRestarts,
                DrainSearchRadius,
                StreamTerrainInfluenceRadius,
                BufferBetweenStreamsPlusOne == 0 ? defaults.BufferBetweenStreams : BufferBetweenStreamsPlusOne - 1,
                MassiveStreamsState == 0 ? defaults.MassiveStreamsEnabled : MassiveStreamsState == (int)StreamGenerationConfig.StreamBehaviorState.Massive);
        }

        /// <summary>
        /// Compares the stored world values against the current configs and lists every difference.
        /// Fields that were not stored are not compared.
        /// </summary>
        public ConfigValidationResult CheckAgainstCurrentConfig()
        {
            // The current side is also a snapshot, so its buffer is in plus-one form here too.
            WorkUnitWorldConfig currentConfigValues = CreateFromCurrentConfig();
            List<string> differences = new List<string>();

            // Each label names the config-file setting behind the field, which differs from the
            // property name; every mismatch adds one line.
            AddIfDifferent(differences, "FlowStageIterationsPerChunk in FlowSimulationConfig.json", FlowIterations, currentConfigValues.FlowIterations);
            AddIfDifferent(differences, "MaxStreamLength in StreamGenerationConfig.json", PathingIterations, currentConfigValues.PathingIterations);
            AddIfDifferent(differences, "StreamConflictChainDepth in StreamPathingConfig.json", ValidationRestarts, currentConfigValues.ValidationRestarts);
            AddIfDifferent(differences, "PressureTowardsDrainRadiusInChunks in FlowSimulationConfig.json", DrainSearchRadius, currentConfigValues.DrainSearchRadius);
            AddIfDifferent(differences, "StreamTerrainInfluenceRadius in StreamGenerationConfig.json", StreamTerrainInfluenceRadius, currentConfigValues.StreamTerrainInfluenceRadius);

            // An unstored buffer is skipped rather than reported. Both sides drop the plus one so
            // the message shows real buffers: stored 3 against current 4 reads "this world uses 2,
            // the config file has 3".
            if (BufferBetweenStreamsPlusOne != 0)
            {
                AddIfDifferent(differences, "Stream generation chunk buffer between streams", BufferBetweenStreamsPlusOne - 1, currentConfigValues.BufferBetweenStreamsPlusOne - 1);
            }
            // The raw states are compared, then turned into true/false only for the message text.
            if (MassiveStreamsState != 0 && MassiveStreamsState != currentConfigValues.MassiveStreamsState)
            {
                bool worldMassive = MassiveStreamsState == (int)StreamGenerationConfig.StreamBehaviorState.Massive;
                bool configMassive = currentConfigValues.MassiveStreamsState == (int)StreamGenerationConfig.StreamBehaviorState.Massive;
                differences.Add($"MassiveStreamsEnabled in StreamGenerationConfig.json: this save uses {worldMassive}, " +
                                $"the config file has {configMassive}");
            }

            // OverriddenDetails is empty when every compared setting matches; StoredConfig refers
            // to this same instance.
            return new ConfigValidationResult
            {
                StoredConfig = this,
                OverriddenDetails = differences
            };
        }

        /// <summary>
        /// Adds a line to <paramref name="differences"/> when the world value and the configured value differ.
        /// </summary>
        private static void AddIfDifferent(List<string> differences, string configName, int worldValue, int configuredValue)
        {
            // Adds one formatted line only when the two values differ.
            if (worldValue != configuredValue)
            {
                differences.Add($"{configName}: this world uses {worldValue}, the config file has {configuredValue}");
            }
        }


    }
}
