/*
 * Estimates GPU fill rate by creating a hardware Direct3D 11 device and clearing a 2048×2048 RGBA
 * render target 300 times with changing colours. The loop is timed until a one-pixel readback
 * completes. That readback ties the stopwatch to GPU execution, since the clear calls only queue
 * work. The result is gigapixels per second, labelled with the adapter name when it can be read.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using MiteZo.Core.Abstractions;
using MiteZo.Core.Models;

namespace MiteZo.Benchmark.Gpu;

/// <summary>GPU fill-rate test using ClearRenderTargetView loop + readback.</summary>
[SupportedOSPlatform("windows")]
public sealed class GpuRenderBenchmark : IBenchmark
{
    private const int RtSize = 2048;
    private const int Passes = 300;

    public BenchmarkKind Kind => BenchmarkKind.GpuFill;
    public string DisplayName => "GPU Fill-Rate";
    public Task<BenchmarkResult> RunAsync(IProgress<double>? progress = null, CancellationToken ct = default)
        => Task.Run(() => RunOnThread(progress, ct), ct);

    private BenchmarkResult RunOnThread(IProgress<double>? progress, CancellationToken ct)
    {
        var started = DateTime.UtcNow;

        // Requests feature level 11_0 on the default hardware adapter. CheckError turns a failing
        // result into an exception, so a failed creation ends the run.
        D3D11.D3D11CreateDevice(
            null, DriverType.Hardware,
            DeviceCreationFlags.None,
            new[] { FeatureLevel.Level_11_0 },
            out ID3D11Device device, out ID3D11DeviceContext context).CheckError();

        // The textures and views declared inside this block are disposed at its end, before the
        // context and device.
        using (device)
        using (context)
        {
            string gpuName = GetGpuName(device);

            var rtDesc = new Texture2DDescription
            {
                Width = RtSize,
                Height = RtSize,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.R8G8B8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget
            };
            using var rt = device.CreateTexture2D(rtDesc);
            using var rtv = device.CreateRenderTargetView(rt);

            // 1×1 staging texture for readback
            var stagingDesc = new Texture2DDescription
            {
                Width = 1, Height = 1,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.R8G8B8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                CPUAccessFlags = CpuAccessFlags.Read
            };
            using var stagingTex = device.CreateTexture2D(stagingDesc);

            var sw = Stopwatch.StartNew();
            for (int i = 0; i < Passes; i++)
            {
                ct.ThrowIfCancellationRequested();

                // Each pass uses a different colour built from three cycles of length 17, 13 and
                // 11; pass 20 gives (3/17, 7/13, 9/11, 1).
                var clearColor = new Color4((i % 17) / 17.0f, (i % 13) / 13.0f, (i % 11) / 11.0f, 1.0f);
                context.ClearRenderTargetView(rtv, clearColor);

                // Progress follows command submission, not GPU completion.
                if (progress != null)
                    progress.Report((double)(i + 1) / Passes);
            }

            // Readback a single pixel via staging copy — forces GPU to finish all prior commands
            context.CopySubresourceRegion(stagingTex, 0, 0, 0, 0, rt, 0, new Box(0, 0, 0, 1, 1, 1));
            // Mapping for read waits until the copy, and the clears it depends on, have finished,
            // so the stop that follows includes GPU time.
            context.Map(stagingTex, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None, out _);
            context.Unmap(stagingTex, 0);

            sw.Stop();

            // Fill-rate: 2048² pixels × 300 passes / elapsed.
            double gpix = (double)RtSize * RtSize * Passes / sw.Elapsed.TotalSeconds / 1e9;
            // 2048 × 2048 × 300 = 1,258,291,200 pixels; finishing in 0.1 s reports about 12.58
            // GPix/s.
            return new BenchmarkResult(
                Kind,
                gpuName,
                gpix,
                "GPix/s",
                sw.Elapsed,
                started,
                $"{RtSize}×{RtSize} ClearRTV ×{Passes}");
        }
    }

    /// <summary>
    /// Reads the adapter description through the DXGI device interface and trims trailing NUL
    /// characters and whitespace. Any exception along the way yields the name "GPU".
    /// </summary>
    private static string GetGpuName(ID3D11Device device)
    {
        try
        {
            using var dxgi = device.QueryInterface<IDXGIDevice>();
            dxgi.GetAdapter(out IDXGIAdapter adapter);
            using (adapter)
            {
                return adapter.Description.Description.Trim('\0').Trim();
            }
        }
        catch { return "GPU"; }
    }
}
