// Stand-in for Unity's physics and time settings (UnityEngine.PhysicsModule Physics, CoreModule Time): plain values
// with Unity's defaults, except fixedDeltaTime, which starts at the engine's frame step (one fixed step a frame).
// Engine.Frame runs fixed steps of Time.fixedDeltaTime, catch-up capped by Time.maximumDeltaTime.
namespace UnityEngine
{
    public static class Physics
    {
        public static float sleepThreshold { get; set; } = 0.005f;
        public static int defaultSolverIterations { get; set; } = 6;
        public static int defaultSolverVelocityIterations { get; set; } = 1;
    }

    public static partial class Time
    {
        public static float fixedDeltaTime { get; set; } = Engine.DeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
    }
}
