using Dravario.DAQ.Utils;
using Xunit;

namespace Dravario.DAQ.Tests;

public class UtilsTests
{
    private static void AssertMaps(Base.LinearAlgebra.Transform2D transform, double x, double y, double toX, double toY)
    {
        var (mx, my) = transform.Map(x, y);
        Assert.Equal(toX, mx, 6);
        Assert.Equal(toY, my, 6);
    }

    [Fact]
    public void FixMapsTheRegionCornersOntoTheFrameCorners()
    {
        // The centre quarter of the frame spans -0.5 to 0.5 in normalized coordinates.
        var fix = CenterAndRotate.Fix(0.25, 0.25, 0.75, 0.75);
        AssertMaps(fix, -0.5, -0.5, 0, 0);
        AssertMaps(fix, 0.5, 0.5, 4096, 4096);
        AssertMaps(fix, 0, 0, 2048, 2048);

        // A region twice as wide as high fills the width and keeps its aspect ratio.
        var wide = CenterAndRotate.Fix(0, 0, 0.5, 0.25);
        AssertMaps(wide, -1, -1, 0, 1024);
        AssertMaps(wide, 0, -0.5, 4096, 3072);

        // A quarter turn turns the region about its centre.
        var turned = CenterAndRotate.Fix(0.25, 0.25, 0.75, 0.75, Math.PI / 2);
        AssertMaps(turned, -0.5, -0.5, 4096, 0);
        AssertMaps(turned, 0, 0, 2048, 2048);

        AssertMaps(CenterAndRotate.DefaultInverse.Apply(CenterAndRotate.Default), 0.3, -0.7, 0.3, -0.7);
    }
}
