using System;
using System.IO;
using BrameNix.CoasterCreator.Example;
using UnityEngine;
using UnityEngine.XR;
using Xunit;

// The stand-in's scene, clock and frame loop are one per process, so tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrameNix.CoasterCreator.Tests
{
    /// <summary>
    /// A fresh scene from example/Scene.cs, played through the start's own host, and torn down
    /// after the test.
    /// </summary>
    public abstract class SceneTests : IDisposable
    {
        protected readonly Scene scene = Scene.Build();
        protected readonly Host host;

        protected SceneTests()
        {
            host = new Host(scene, new StringWriter());
            host.Wait(0.1f);
        }

        protected TrackBuilder Builder => scene.builder;

        protected TrackPiece Piece(int anchor) => Builder.anchors[anchor - 1].GetComponent<TrackPiece>();

        public void Dispose()
        {
            scene.Destroy();
            Time.timeScale = 1f;
            XRSettings.eyeTextureResolutionScale = 1f;
        }
    }
}
