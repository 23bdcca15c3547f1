// The game's stand-in (not the game): the server's chunk supply, where a requested chunk column runs through the
// world generators, and the server's suspend switch. Watersheds patches these by name (runGenerators,
// PauseAllWorldgenThreads, ResumeAllWorldgenThreads, Suspend with its parameter newSuspendState).
using System.Diagnostics;
using Vintagestory.API.Server;

namespace Vintagestory.Server
{
    public partial class ServerSystemSupplyChunks
    {
        readonly ServerMain server;
        public ServerSystemSupplyChunks(ServerMain server) { this.server = server; }
        public void PauseAllWorldgenThreads() { }
        public void ResumeAllWorldgenThreads() { }

        /// <summary>Runs the chunk-column passes of the world type over the requested column.</summary>
        internal void runGenerators(IChunkColumnGenerateRequest request, string worldType)
            => server.eventManager.RunChunkColumnPasses(worldType, request);
    }

    public partial class ServerMain
    {
        ServerSystemSupplyChunks supplyChunks;
        public ServerSystemSupplyChunks SupplyChunks => supplyChunks ??= new ServerSystemSupplyChunks(this);

        /// <summary>
        /// Suspends (true) or resumes (false) the server. Suspending pauses world generation and waits until every
        /// ServerSuspend handler is ready; if one still waits after maxWaitMilliseconds, the server resumes and
        /// false is returned.
        /// </summary>
        public bool Suspend(bool newSuspendState, int maxWaitMilliseconds = 60000)
        {
            if (newSuspendState)
            {
                SupplyChunks.PauseAllWorldgenThreads();
                var waited = Stopwatch.StartNew();
                while (eventManager.TriggerServerSuspend() == EnumSuspendState.Wait)
                {
                    if (waited.ElapsedMilliseconds >= maxWaitMilliseconds) return Suspend(false) && false;
                    Thread.Sleep(10);
                }
                return true;
            }
            SupplyChunks.ResumeAllWorldgenThreads();
            eventManager.TriggerServerResume();
            return true;
        }
    }
}
