/*
 * Writes a pregenerated stream map to the stream map database on a thread-pool task without
 * blocking the caller, and logs any failure as a warning. The caller supplies both the serialize
 * step and the store step, so serialization also runs off the calling thread, possibly after the
 * map is already cached and in use.
 */
using System;
using System.Threading.Tasks;
using Watersheds.WorldGen;

namespace Watersheds.WorldGen.WatershedGenerationPipeline.FinalPreparationStages;

// Shared by map pregen's two sinks (the small and massive final-prep stages), which differ only in
// the serialize step and the target db's store slot.
internal static class StreamMapPregenPersistence
{
    public static void WriteToDiskInBackground(
        (int X, int Z) coord,
        string scaleName,
        Func<byte[]> serialize,
        Action<byte[]> store)
    {
        // Fire-and-forget is deliberate: a map that fails to reach the db is regenerated from
        // its inputs when it is needed and no longer in memory.
        Task.Run(() =>
        {
            try
            {
                // Serialize and store share one try, so a failure in either gives the same
                // warning, naming the scale and coordinate.
                store(serialize());
            }
            catch (Exception ex)
            {
                try
                {
                    // The null-conditional chain drops the warning without a word when the mod
                    // instance, its api or its logger is absent.
                    WatershedsMod.Instance?.api?.Logger?.Warning(
                        "[Watersheds] (pregen) Failed to write the {0} stream map at ({1}, {2}) to the stream map db. "
                        + "It'll be regenerated instead of read from the DB if it's needed when not in memory. {3}",
                        scaleName, coord.X, coord.Z, ex.Message);
                }
                catch
                {
                    // Logging during shutdown can throw if the logger is already disposed; the
                    // catch-on-catch keeps the original exception from becoming an unobserved task.
                }
            }
        });
    }
}
