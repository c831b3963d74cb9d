/*
 * Loads an asset bundle from an embedded stream and prefers a recompressed copy cached on disk.
 * Load runs the other methods as a coroutine: Prepare sets the paths, and a cache file that loads
 * is used as is. Otherwise the stream is copied chunk by chunk into a staging file and hashed as
 * it goes; a matching hash lets Unity recompress the copy, Commit moves it into place, and the
 * rebuilt file is loaded. The output stream and hash object are shared fields that live only
 * between OpenOutput and CloseOutput. When a stage fails, the bundle is loaded straight from the
 * stream.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace JusticeSuit
{
    public sealed class JusticeBundleCache
    {
        /// <summary>
        /// Expected SHA-256 of the embedded stream as lowercase hex. It also starts the name of
        /// every file this class creates, so the cache file name changes whenever the expected
        /// digest does.
        /// </summary>
        public const string PackedSHA256 = "534516ba024ab4dd920ca6fa4596b5610b13cffcf6ac49a136a6d7403842347c";
        /// <summary>
        /// Passed as the CRC check to every Unity bundle load and to the recompression.
        /// </summary>
        public const uint ContentCRC = 2370797777;

        public AssetBundle Bundle { get; private set; }
        /// <summary>
        /// A single Load run sets at most one of CacheHit, Rebuilt and UsedFallback, and sets none
        /// when the source is null.
        /// </summary>
        public bool CacheHit { get; private set; }
        public bool Rebuilt { get; private set; }
        public bool UsedFallback { get; private set; }
        /// <summary>
        /// Holds only the latest message, since later failures overwrite earlier ones. It can be
        /// set even when Load still produces a bundle.
        /// </summary>
        public string Warning { get; private set; }
        public string CachePath { get; private set; }

        private string packedPath;
        private string pendingPath;
        private FileStream output;
        private SHA256 digest;

        /// <summary>
        /// Builds the final cache path plus a staging pair that shares a fresh GUID suffix, so two
        /// loads into the same directory do not write the same temporary files. Returns false with
        /// a Warning if the directory cannot be created.
        /// </summary>
        private bool Prepare(string directory)
        {
            try
            {
                Directory.CreateDirectory(directory);
                CachePath = Path.Combine(directory, PackedSHA256 + ".bundle");
                var suffix = Guid.NewGuid().ToString("N");
                packedPath = Path.Combine(directory, PackedSHA256 + "." + suffix + ".packed");
                pendingPath = Path.Combine(directory, PackedSHA256 + "." + suffix + ".pending");
                return true;
            }
            catch (Exception error)
            {
                Warning = "Model cache unavailable: " + error.Message;
                return false;
            }
        }

        /// <summary>
        /// Rewinds the source and opens the staging file with CreateNew, which throws if the file
        /// already exists. On any error the half-opened stream and hash are released so that Load
        /// can fall back.
        /// </summary>
        private bool OpenOutput(Stream source)
        {
            try
            {
                source.Position = 0;
                output = new FileStream(packedPath, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None);
                digest = SHA256.Create();
                return true;
            }
            catch (Exception error)
            {
                Warning = "Model cache staging failed: " + error.Message;
                CloseOutput();
                return false;
            }
        }

        /// <summary>
        /// Moves one buffer-sized chunk into both the staging file and the running hash. Returns
        /// the byte count, 0 at end of stream, or -1 after recording a Warning, which Load treats
        /// as an abort.
        /// </summary>
        private int Copy(Stream source, byte[] buffer)
        {
            try
            {
                var count = source.Read(buffer, 0, buffer.Length);
                if (count > 0)
                {
                    output.Write(buffer, 0, count);
                    digest.TransformBlock(buffer, 0, count, buffer, 0);
                }
                return count;
            }
            catch (Exception error)
            {
                Warning = "Model cache write failed: " + error.Message;
                return -1;
            }
        }

        /// <summary>
        /// Completes the hash over everything copied and compares its lowercase hex form with
        /// PackedSHA256. The finally block closes the staging file in every outcome, so the file is
        /// flushed and released before recompression reads it.
        /// </summary>
        private bool FinishOutput()
        {
            try
            {
                digest.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                // BitConverter gives uppercase pairs joined by dashes, e.g. "AB-0C"; removing the
                // dashes and lowercasing gives "ab0c", the same form as the constant.
                var actual = BitConverter.ToString(digest.Hash).Replace("-", "").ToLowerInvariant();
                if (actual != PackedSHA256)
                {
                    Warning = "Embedded model checksum differs; loading directly.";
                    return false;
                }
                return true;
            }
            catch (Exception error)
            {
                Warning = "Model checksum verification failed: " + error.Message;
                return false;
            }
            finally
            {
                CloseOutput();
            }
        }

        private void CloseOutput()
        {
            output?.Dispose();
            output = null;
            digest?.Dispose();
            digest = null;
        }

        /// <summary>
        /// Called from Load's finally block. Deletes only this instance's staging files, never
        /// CachePath, and swallows delete errors so that cleanup does not throw out of the load.
        /// </summary>
        private void RemoveOwnedTemporaryFiles()
        {
            CloseOutput();
            foreach (var path in new[] { packedPath, pendingPath })
            {
                if (string.IsNullOrEmpty(path)) continue;
                try { if (File.Exists(path)) File.Delete(path); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Replaces any existing cache file with the converted pending file. The delete comes first
        /// because File.Move throws when the destination already exists.
        /// </summary>
        private bool Commit()
        {
            try
            {
                if (File.Exists(CachePath)) File.Delete(CachePath);
                File.Move(pendingPath, CachePath);
                return true;
            }
            catch (Exception error)
            {
                Warning = "Model cache commit failed: " + error.Message;
                return false;
            }
        }

        /// <summary>
        /// Starts an async load of the cache file with the CRC check, or returns null with a
        /// Warning if starting it throws.
        /// </summary>
        private AssetBundleCreateRequest LoadFile()
        {
            try { return AssetBundle.LoadFromFileAsync(CachePath, ContentCRC); }
            catch (Exception error) { Warning = "Model cache load failed: " + error.Message; return null; }
        }

        /// <summary>
        /// Converts the verified staging copy into an LZ4 runtime bundle at pendingPath as a
        /// low-priority async operation. Null means the operation could not be started.
        /// </summary>
        private AssetBundleRecompressOperation Recompress()
        {
            try
            {
                return AssetBundle.RecompressAssetBundleAsync(packedPath, pendingPath,
                    BuildCompression.LZ4Runtime, ContentCRC, ThreadPriority.Low);
            }
            catch (Exception error)
            {
                Warning = "Model cache conversion failed: " + error.Message;
                return null;
            }
        }

        /// <summary>
        /// Rewinding is needed because staging may already have read the stream to its end.
        /// </summary>
        private AssetBundleCreateRequest LoadDirect(Stream source)
        {
            try
            {
                source.Position = 0;
                return AssetBundle.LoadFromStreamAsync(source, ContentCRC);
            }
            catch (Exception error)
            {
                Warning = "Direct model load failed: " + error.Message;
                return null;
            }
        }

        /// <summary>
        /// Coroutine that fills Bundle by the first route that works: an existing cache file, then
        /// a freshly verified and converted cache, then the raw stream. A failed step only records
        /// Warning and drops to the next route.
        /// </summary>
        public IEnumerator Load(Stream source, string directory)
        {
            if (source == null)
            {
                Warning = "Missing embedded models.";
                yield break;
            }
            try
            {
                // When the directory is unusable, every cache step is skipped and control goes
                // straight to the direct load.
                if (Prepare(directory))
                {
                    if (File.Exists(CachePath))
                    {
                        var warm = LoadFile();
                        if (warm != null)
                        {
                            yield return warm;
                            // A load that yields no bundle, such as one that fails the CRC check,
                            // is not final; the cache is rebuilt from the source below.
                            if (warm.assetBundle)
                            {
                                Bundle = warm.assetBundle;
                                CacheHit = true;
                                yield break;
                            }
                        }
                    }

                    var staged = OpenOutput(source);
                    if (staged)
                    {
                        // Each chunk is 2 MiB, and the coroutine yields after each non-empty
                        // chunk, which spreads the copy and hashing over frames instead of
                        // blocking one.
                        var buffer = new byte[2 * 1024 * 1024];
                        while (true)
                        {
                            var count = Copy(source, buffer);
                            if (count < 0) { staged = false; break; }
                            if (count == 0) break;
                            yield return null;
                        }
                        // A read or write failure skips the hash check and just releases the
                        // staging stream. Conversion runs only after a matching digest.
                        if (staged) staged = FinishOutput();
                        else CloseOutput();
                    }
                    if (staged)
                    {
                        var convert = Recompress();
                        if (convert != null)
                        {
                            yield return convert;
                            // Rebuilt is set only when conversion succeeded, the file was
                            // committed and the committed file actually loaded; in any other case
                            // the direct load runs.
                            if (convert.success && Commit())
                            {
                                var warm = LoadFile();
                                if (warm != null)
                                {
                                    yield return warm;
                                    if (warm.assetBundle)
                                    {
                                        Bundle = warm.assetBundle;
                                        Rebuilt = true;
                                        yield break;
                                    }
                                }
                            }
                            else Warning = "Model cache conversion did not complete: " +
                                convert.humanReadableResult;
                        }
                    }
                }
                // Bundle stays null here if the direct load also fails or cannot start.
                UsedFallback = true;
                var direct = LoadDirect(source);
                if (direct != null)
                {
                    yield return direct;
                    Bundle = direct.assetBundle;
                }
            }
            finally
            {
                // Runs when the coroutine finishes or its enumerator is disposed early, so staging
                // files do not outlive the load.
                RemoveOwnedTemporaryFiles();
            }
        }
    }
}
