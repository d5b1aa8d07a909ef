// Stand-in for Unity's player loop, Time and Application. Each frame runs Start for behaviours
// that have not started, then every Update, then every LateUpdate, both in
// [DefaultExecutionOrder] order, then carries out the frame's Destroy calls. Time advances by a
// fixed frame time; deltaTime is scaled by timeScale, the unscaled clock is not.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        // A 72 Hz headset's frame.
        public const float FrameTime = 1f / 72f;

        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static MonoBehaviour[] s_Ordered;

        internal static void Register(MonoBehaviour behaviour)
        {
            s_Behaviours.Add(behaviour);
            s_Ordered = null;
        }

        public static void RunFrame()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameTime;
            Time.deltaTime = FrameTime * Time.timeScale;
            Time.unscaledTime += FrameTime;

            if (s_Ordered == null)
            {
                s_Behaviours.RemoveAll(b => b.m_Destroyed);
                // OrderBy is stable, so scripts of one order keep the order they were added in.
                s_Ordered = s_Behaviours.OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0).ToArray();
            }
            var frame = s_Ordered;
            foreach (var behaviour in frame)
            {
                if (!behaviour.m_Started && behaviour.isActiveAndEnabled && !behaviour.m_Destroyed)
                {
                    behaviour.m_Started = true;
                    behaviour.Send("Start");
                }
            }
            foreach (var behaviour in frame)
                if (behaviour.m_Started && behaviour.isActiveAndEnabled && !behaviour.m_Destroyed)
                    behaviour.m_Update?.Invoke();
            foreach (var behaviour in frame)
                if (behaviour.m_Started && behaviour.isActiveAndEnabled && !behaviour.m_Destroyed)
                    behaviour.m_LateUpdate?.Invoke();
            Object.FlushDestroyed();
            if (frame.Any(b => b.m_Destroyed))
                s_Ordered = null;
        }

        public static void RunFrames(int count)
        {
            for (var i = 0; i < count; i++)
                RunFrame();
        }

        // Runs frames until this much game time (unscaled) has passed.
        public static void RunSeconds(float seconds) => RunFrames(Mathf.Max(1, Mathf.CeilToInt(seconds / FrameTime - 1e-3f)));
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Application
    {
        public static bool isPlaying => true;

        // The build's version: the running program's.
        public static string version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type[] types;

        public RequireComponent(Type requiredComponent) => types = new[] { requiredComponent };
        public RequireComponent(Type requiredComponent, Type requiredComponent2) => types = new[] { requiredComponent, requiredComponent2 };
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) =>
            types = new[] { requiredComponent, requiredComponent2, requiredComponent3 };
    }

    // Editor attributes: they only describe fields and classes to the inspector.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteAlways : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : Attribute
    {
        public MinAttribute(float min)
        {
        }
    }
}
