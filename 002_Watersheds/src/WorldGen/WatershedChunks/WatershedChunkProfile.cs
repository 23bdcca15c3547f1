/*
 * Generation time a watershed chunk spent in each stage, in milliseconds, for the profile reports
 * and the generation-time debug maps.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text;

namespace Watersheds.WorldGen.WatershedChunks
{
    public class WatershedChunkProfile
    {
        private readonly ConcurrentDictionary<GenerationStage, double> millisecondsByStage = new();

        public double GetTotalTime() => millisecondsByStage.Values.Sum();

        public string GetDetailedReport()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Chunk generation profile:");
            if (millisecondsByStage.IsEmpty)
            {
                sb.AppendLine("  no stage timings recorded");
            }
            foreach (var (stage, ms) in millisecondsByStage.OrderBy(entry => entry.Key))
            {
                sb.AppendLine($"  {stage}: {ms:F2} ms");
            }
            sb.Append($"  Total: {GetTotalTime():F2} ms");
            return sb.ToString();
        }
    }
}
