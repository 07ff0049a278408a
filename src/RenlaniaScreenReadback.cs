using System;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

// Screenshot capture of the already-rendered frame. Runs the portable
// CaptureScreenshotIntoRenderTexture / AsyncGPUReadback / Texture2D.ReadPixels
// path and lands the pixels in a per-capture Result. The PNG encode is not
// part of hot-frame cost.
public static class RenlaniaScreenReadback
{
    // One readback's output, filled either immediately (synchronous fallback) or later (the async
    // completion). A per-capture object rather than an instance field, and the two paths share it:
    // the snapshot owner reads `Done` when the result lands.
    public sealed class Result
    {
        public bool Done;
        public bool FlipRows;
        public byte[] Pixels;
        public GraphicsFormat Format;
        public double MainThreadMs;
    }

    /// <summary>
    /// Reorders rows in place when FlipRows is set, so result.Pixels is changed and a second call
    /// on the same Result flips them back.
    /// </summary>
    public static byte[] EncodePNG(Result result, int width, int height)
    {
        if (result.FlipRows)
        {
            // Four bytes per pixel holds only for the RGBA32 async path, the only one that sets
            // FlipRows; checked turns an oversized width into an exception, not a short row.
            int rowBytes = checked(width * 4);
            byte[] swapRow = new byte[rowBytes];
            // With an odd height the middle row stays put; 5 rows swap pairs 0/4 and 1/3.
            for (int top = 0; top < height / 2; top++)
            {
                int bottom = height - 1 - top;
                int topOffset = top * rowBytes;
                int bottomOffset = bottom * rowBytes;
                Buffer.BlockCopy(result.Pixels, topOffset, swapRow, 0, rowBytes);
                Buffer.BlockCopy(result.Pixels, bottomOffset, result.Pixels, topOffset, rowBytes);
                Buffer.BlockCopy(swapRow, 0, result.Pixels, bottomOffset, rowBytes);
            }
        }
        return ImageConversion.EncodeArrayToPNG(result.Pixels, result.Format, (uint)width, (uint)height);
    }

    // Begins capturing `width`x`height` pixels of the already-rendered frame.
    // Returns immediately; the caller polls `Done`.
    //
    // The synchronous fallback leaves `Done` true on return; the async path
    // sets it from the completion callback. The caller's contract accommodates
    // both: it reads `Done` rather than assuming either shape.
    public static Result Capture(int width, int height)
    {
        var result = new Result();
        var totalWork = Stopwatch.StartNew();
        if (SystemInfo.supportsAsyncGPUReadback)
        {
            RenderTexture captureTarget = null;
            try
            {
                captureTarget = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
                captureTarget.Create();
                ScreenCapture.CaptureScreenshotIntoRenderTexture(captureTarget);
                // The callback captures this copy, not captureTarget, so the completion destroys
                // the texture it was given.
                var target = captureTarget;
                result.Format = GraphicsFormat.R8G8B8A8_UNorm;
                // Readback rows come out in texture memory order, which on top-origin platforms is
                // reversed from what the PNG expects.
                result.FlipRows = SystemInfo.graphicsUVStartsAtTop;

                AsyncGPUReadback.Request(
                    captureTarget,
                    0,
                    TextureFormat.RGBA32,
                    request =>
                    {
                        var mainThreadWork = Stopwatch.StartNew();
                        try
                        {
                            // On error Pixels stays null, yet Done is still set, so callers must
                            // check Pixels as well as Done.
                            if (!request.hasError)
                            {
                                result.Pixels = request.GetData<byte>().ToArray();
                            }
                        }
                        catch (Exception error)
                        {
                            Debug.LogWarning("Photo readback failed: " + error.Message);
                        }
                        finally
                        {
                            UnityEngine.Object.Destroy(target);
                            // Adds to the request cost already stored at line 95, so MainThreadMs
                            // covers both the request and the callback.
                            result.MainThreadMs += mainThreadWork.Elapsed.TotalMilliseconds;
                            result.Done = true;
                        }
                    });
                result.MainThreadMs = totalWork.Elapsed.TotalMilliseconds;
                return result;
            }
            catch (Exception error)
            {
                // Only an exception thrown before the callback owns the texture reaches here, so
                // the texture is destroyed once.
                if (captureTarget != null)
                {
                    UnityEngine.Object.Destroy(captureTarget);
                }
                Debug.LogWarning("Photo readback failed: " + error.Message);
                result.Done = true;
                return result;
            }
        }

        Texture2D screenshot = null;
        try
        {
            // RGB24 is three bytes per pixel, and this path never sets FlipRows, so EncodePNG's
            // four-byte row math is not used here.
            screenshot = new Texture2D(width, height, TextureFormat.RGB24, mipChain: false);
            screenshot.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            result.Pixels = screenshot.GetRawTextureData();
            result.Format = screenshot.graphicsFormat;
        }
        catch (Exception error)
        {
            Debug.LogWarning("Photo readback failed: " + error.Message);
        }
        finally
        {
            if (screenshot != null)
            {
                UnityEngine.Object.Destroy(screenshot);
            }
            result.MainThreadMs = totalWork.Elapsed.TotalMilliseconds;
            result.Done = true;
        }
        return result;
    }
}
