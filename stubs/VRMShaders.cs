// Replacement for VRMShaders' await callers (UniVRM's loading helpers), own code: the loader awaits them to
// spread a load over frames of the stand-in frame loop.
using System.Threading.Tasks;
using UnityEngine;

namespace VRMShaders
{
    public interface IAwaitCaller
    {
        /// <summary>Completes at the start of a later frame, on the frame loop.</summary>
        Task NextFrame();
    }

    /// <summary>timeBeforeYield is Unity's work budget per frame; the stand-in's load steps are small,
    /// so each step simply waits for the next frame.</summary>
    public class RuntimeOnlyAwaitCaller : IAwaitCaller
    {
        public RuntimeOnlyAwaitCaller(float timeBeforeYield = 0.002f) { }

        public Task NextFrame() => FrameLoop.NextFrame();
    }
}
