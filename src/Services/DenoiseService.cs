/*
 * Turns an integer count image into a continuous float field by running an ONNX model once per
 * call. The first call to DenoiseAsync loads the model, either from the bundled asset or from
 * bytes given to the internal constructor, and builds a single shared InferenceSession under a
 * lock. Each call copies the counts into a [1, 1, 1, H, W] tensor, runs the session on the worker
 * pool and copies the first output back into an H×W array. A failed load is remembered, so later
 * calls throw and IsAvailable reports false.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace VelbeTia.Services;

/// <summary>
/// ONNX intensity DENOISING. Given the raw integer intensity image it returns a
/// continuous (non-quantised) estimate of the structure.
///
///   1. x := counts (float), shape [1, 1, 1, H, W]          <- the only model input
///   2. denoised := model(x)                                 (float output)
///   3. return denoised        -> the caller renders it through its display LUT
///
/// One session lives for the app lifetime.
/// </summary>
public sealed class DenoiseService : IDenoiseService, IDisposable
{
    private static readonly Uri ModelUri = new("avares://VelbeTia/Assets/Model/SingleImageModel.onnx");

    private InferenceSession? _session;
    private string? _inputName;
    /// <summary>
    /// Sticky: once session creation throws, it is never retried for the life of this instance.
    /// </summary>
    private bool _initFailed;
    private readonly object _gate = new();
    private readonly byte[]? _overrideBytes;

    public DenoiseService() { }
    /// <summary>
    /// Supplies the model bytes directly, bypassing the asset lookup in both IsAvailable and
    /// GetSession.
    /// </summary>
    internal DenoiseService(byte[] modelBytes) => _overrideBytes = modelBytes;

    public bool IsAvailable
    {
        get
        {
            if (_initFailed) return false;
            // This only checks that a model source exists; it does not prove the model will load.
            if (_session is not null || _overrideBytes is not null) return true;
            return AssetLoader.Exists(ModelUri);
        }
    }

    /// <summary>
    /// Double-checked initialisation: the unlocked checks skip the lock once a result is known, and
    /// the checks inside the lock stop two threads from both building a session.
    /// </summary>
    private InferenceSession? GetSession()
    {
        if (_session is not null) return _session;
        if (_initFailed) return null;
        lock (_gate)
        {
            if (_session is not null) return _session;
            if (_initFailed) return null;
            try
            {
                byte[] model;
                if (_overrideBytes is not null) model = _overrideBytes;
                else
                {
                    using var s = AssetLoader.Open(ModelUri);
                    using var ms = new MemoryStream();
                    s.CopyTo(ms);
                    model = ms.ToArray();
                }
                var opt = new SessionOptions { EnableMemoryPattern = false };
                opt.ExecutionMode = ExecutionMode.ORT_SEQUENTIAL;
                // The DirectML provider is requested first; if registering it throws, the options
                // keep only the default CPU provider.
                try { opt.AppendExecutionProvider_DML(); } // DirectML if available
                catch { /* CPU fallback */ }
                _session = new InferenceSession(model, opt);
                // The first declared input is used as the model's only input name; Denoise reads
                // it after GetSession has set it.
                _inputName = _session.InputMetadata.Keys.First();
                return _session;
            }
            catch { _initFailed = true; return null; }
        }
    }

    /// <summary>Run the denoiser on raw intensity counts -> continuous denoised field.</summary>
    public Task<float[,]> DenoiseAsync(int[,] counts, CancellationToken ct = default)
        => Task.Run(() => Denoise(counts, ct), ct);

    private float[,] Denoise(int[,] counts, CancellationToken ct)
    {
        var session = GetSession() ?? throw new InvalidOperationException("Denoise model is not available.");
        int H = counts.GetLength(0), W = counts.GetLength(1);

        // [1, 1, 1, H, W]
        var x = new DenseTensor<float>(new[] { 1, 1, 1, H, W });
        // The tensor is row-major, so pixel (y, i) lands at y*W + i; for W = 4, pixel (2, 1) goes
        // to index 9.
        var xs = x.Buffer.Span;
        for (int y = 0; y < H; y++)
        {
            int off = y * W;
            for (int i = 0; i < W; i++) xs[off + i] = counts[y, i];
        }

        // Cancellation is honoured only before inference starts; a Run already in progress is not
        // interrupted.
        ct.ThrowIfCancellationRequested();
        var inputs = new[] { NamedOnnxValue.CreateFromTensor(_inputName!, x) };
        using var results = session.Run(inputs);
        var t = results.First().AsTensor<float>();

        var output = new float[H, W];
        // Fast path: a dense output with exactly H*W elements is read in the same row-major order
        // as the input. Any other shape or layout falls back to the five-index accessor, which
        // assumes the output is also [1, 1, 1, H, W].
        if (t is DenseTensor<float> dense && dense.Length == (long)H * W)
        {
            var span = dense.Buffer.Span;
            for (int y = 0; y < H; y++)
            { int off = y * W; for (int i = 0; i < W; i++) output[y, i] = span[off + i]; }
        }
        else
        {
            // Strided/other layouts: index generically as [1, 1, 1, H, W].
            for (int y = 0; y < H; y++)
                for (int i = 0; i < W; i++) output[y, i] = t[0, 0, 0, y, i];
        }
        return output;
    }

    public void Dispose()
    {
        _session?.Dispose();
        _session = null;
    }
}
