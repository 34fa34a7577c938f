/*
 * Shrinks response payloads. OptimizeContentAsync first re-encodes image bodies through
 * OptimizeImageAsync, using WebP when the client's Accept header allows it. It then compresses
 * text bodies through CompressContentAsync with Brotli, gzip or deflate, and reports sizes and
 * savings in a ContentOptimizationResult. Each stage returns its own result object, and only its
 * Success flag lets new bytes replace the earlier ones, so a failed stage leaves the previous data
 * in place. Settings are read once from configuration into an OptimizationConfig that the stages
 * consult, while GetOptimizationRecommendations gives fixed per-type estimates and cache durations
 * without touching any bytes.
 */
using System.IO.Compression;
using Microsoft.Extensions.Caching.Memory;
using SkiaSharp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;


namespace TorroZo.Services.Kortex.Performance;

/// <summary>
/// After construction its fields are only read; every call works on its own buffers and result
/// objects.
/// </summary>
public class ContentOptimizationService : IOEliteService
{
    private readonly ILogger<ContentOptimizationService> _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Settings snapshot taken once in the constructor, so configuration changes made later are not
    /// seen by this instance.
    /// </summary>
    private readonly OptimizationConfig _config;
    /// <summary>
    /// Extensions carry their leading dot to match what Path.GetExtension returns, and are
    /// consulted only when the content type does not start with image/.
    /// </summary>
    private readonly HashSet<string> _supportedImageFormats;
    /// <summary>
    /// Bare media types only; IsCompressibleContent strips parameters before the lookup, and the
    /// OrdinalIgnoreCase comparer lets "Text/HTML" match.
    /// </summary>
    private readonly HashSet<string> _compressibleContentTypes;

    public ContentOptimizationService(
        ILogger<ContentOptimizationService> logger,
        IConfiguration configuration)
    {
        _logger = logger;
        _configuration = configuration;
        // Must run after _configuration is assigned, because LoadOptimizationConfiguration reads
        // from it.
        _config = LoadOptimizationConfiguration();
        
        _supportedImageFormats = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".webp"
        };
        
        _compressibleContentTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "text/html", "text/css", "text/javascript", "application/javascript",
            "application/json", "application/xml", "text/xml", "text/plain",
            "application/x-javascript", "text/css"
        };
    }

    /// <summary>
    /// Only logs the loaded settings; with no awaits inside, the returned task completes
    /// synchronously.
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Content Optimization service...");
        _logger.LogInformation("Compression enabled: {CompressionEnabled}", _config.EnableCompression);
        _logger.LogInformation("Image optimization enabled: {ImageOptimizationEnabled}", _config.EnableImageOptimization);
        _logger.LogInformation("WebP conversion enabled: {WebPEnabled}", _config.EnableWebPConversion);
        _logger.LogInformation("Compression level: {CompressionLevel}", _config.CompressionLevel);
    }

    /// <summary>
    /// content must not be null, because its Length is read while building the result before the
    /// try. Failures inside the pipeline are not thrown: they are caught and reported through
    /// WasOptimized false and OptimizationReason.
    /// </summary>
    public async Task<ContentOptimizationResult> OptimizeContentAsync(
        byte[] content,
        string contentType,
        string fileName = "",
        Dictionary<string, string>? clientHeaders = null)
    {
        // Starts as a pass-through of the input, so every early return and failure path still
        // carries usable content and a usable content type.
        var result = new ContentOptimizationResult
        {
            OriginalSize = content.Length,
            OriginalContentType = contentType,
            OptimizedContent = content,
            OptimizedContentType = contentType
        };

        // The size gate uses MinOptimizationSize (default 512), so a 300-byte HTML body returns at
        // the first check untouched.
        try
        {
            // Determine if optimization is needed
            if (!ShouldOptimizeContent(contentType, content.Length))
            {
                result.WasOptimized = false;
                result.OptimizationReason = "Content not suitable for optimization";
                return result;
            }

            // Optimize images
            if (IsImageContent(contentType, fileName))
            {
                // On failure the original bytes and type stay in result, and the image stage's
                // ErrorMessage is not copied across.
                var imageResult = await OptimizeImageAsync(content, contentType, clientHeaders);
                if (imageResult.Success)
                {
                    result.OptimizedContent = imageResult.OptimizedData;
                    // May change, for example from image/png to image/webp, which is why the
                    // compression check below reads OptimizedContentType rather than the input
                    // type.
                    result.OptimizedContentType = imageResult.OutputContentType;
                    result.WasOptimized = true;
                    result.OptimizationTechniques.Add("image_optimization");
                    
                    if (imageResult.ConvertedToWebP)
                    {
                        result.OptimizationTechniques.Add("webp_conversion");
                    }
                }
            }

            // Compress text-based content
            if (ShouldCompressContent(result.OptimizedContentType, clientHeaders))
            {
                // Without an Accept-Encoding header, or with one listing all three encodings, the
                // null algorithm tries them all and keeps the smallest; otherwise only the client's
                // best accepted encoding is tried.
                var acceptEncoding = clientHeaders?.GetValueOrDefault("Accept-Encoding")?.ToLower();
                // Example: "gzip, deflate" does not list br, so GetBestCompressionAlgorithm
                // returns "gzip" and only gzip is tried; "gzip, deflate, br" gives null.
                var algorithm = acceptEncoding == null || new[] { "br", "gzip", "deflate" }.All(acceptEncoding.Contains)
                    ? null : GetBestCompressionAlgorithm(clientHeaders);
                // Compression still applies MinCompressionSize (default 1024). A 700-byte JSON
                // body passes the 512-byte gate above but comes back unchanged, leaving
                // WasOptimized false and OptimizationReason empty.
                var compressionResult = await CompressContentAsync(result.OptimizedContent, algorithm);
                if (compressionResult.Success)
                {
                    result.OptimizedContent = compressionResult.CompressedData;
                    result.WasOptimized = true;
                    // Produces tags such as "br_compression" or "gzip_compression".
                    result.OptimizationTechniques.Add($"{compressionResult.Algorithm}_compression");
                    result.CompressionAlgorithm = compressionResult.Algorithm;
                }
            }

            // Calculate final statistics
            result.OptimizedSize = result.OptimizedContent.Length;
            // Example: 10,000 bytes reduced to 2,500 gives CompressionRatio 0.25, SpaceSaved 7,500
            // and PercentageSaved 75. A zero OriginalSize yields ratio 1.0 and 0 percent instead
            // of dividing by zero.
            result.CompressionRatio = result.OriginalSize > 0 ? 
                (double)result.OptimizedSize / result.OriginalSize : 1.0;
            // Negative when the output is larger, which can happen because a WebP conversion is
            // kept even when it grows the image.
            result.SpaceSaved = result.OriginalSize - result.OptimizedSize;
            result.PercentageSaved = result.OriginalSize > 0 ? 
                (double)result.SpaceSaved / result.OriginalSize * 100 : 0;

            _logger.LogDebug(
                "Content optimization completed: {OriginalSize} -> {OptimizedSize} bytes ({PercentageSaved:F1}% saved)",
                result.OriginalSize, result.OptimizedSize, result.PercentageSaved);

            return result;
        }
        catch (Exception ex)
        {
            // When the exception comes before the statistics above, OptimizedSize and the savings
            // fields keep their default of zero.
            _logger.LogError(ex, "Error optimizing content of type {ContentType}", contentType);
            result.WasOptimized = false;
            result.OptimizationReason = "Optimization failed: " + ex.Message;
            return result;
        }
    }

    /// <summary>
    /// imageData must not be null, since its Length is read before the try. Every path except a
    /// successful re-encode returns Success false, with the input bytes in OptimizedData and a
    /// reason in ErrorMessage.
    /// </summary>
    public async Task<ImageOptimizationResult> OptimizeImageAsync(
        byte[] imageData,
        string contentType,
        Dictionary<string, string>? clientHeaders = null)
    {
        var result = new ImageOptimizationResult
        {
            Success = false,
            OriginalSize = imageData.Length,
            OptimizedData = imageData,
            OutputContentType = contentType
        };

        if (!_config.EnableImageOptimization)
        {
            result.ErrorMessage = "Image optimization is disabled";
            return result;
        }

        try
        {
            using var inputStream = new MemoryStream(imageData);
            // SKBitmap.Decode returns null rather than throwing for data it cannot decode, hence
            // the null check below.
            using var bitmap = SKBitmap.Decode(inputStream);
            
            if (bitmap == null)
            {
                result.ErrorMessage = "Failed to decode image";
                return result;
            }

            // Only the first frame is decoded, so an animated image (a GIF of several frames) is
            // left as it is rather than losing its animation.
            using (var codec = SKCodec.Create(new MemoryStream(imageData)))
            {
                // A fresh stream over imageData is used because inputStream has already been read
                // by Decode. A null codec makes this comparison false, so processing continues.
                if (codec?.FrameCount > 1)
                {
                    result.ErrorMessage = "Animated images are not re-encoded";
                    return result;
                }
            }

            // Determine optimal output format and settings
            var supportsWebP = _config.EnableWebPConversion && ClientSupportsWebP(clientHeaders);
            // WebP is chosen whenever it is enabled and accepted. Otherwise the input type picks
            // the format, so image/tiff and other unlisted types are re-encoded as JPEG.
            var outputFormat = supportsWebP ? SKEncodedImageFormat.Webp : GetOptimalFormat(contentType);
            var outputContentType = GetContentTypeForFormat(outputFormat);

            // Optimize the image
            using var outputStream = new MemoryStream();
            // Only the quality element of this tuple is passed to Encode below.
            var encodeOptions = CreateEncodeOptions(outputFormat);

            // Encode reports failure through its return value, which leads to the "Failed to
            // encode" branch.
            if (bitmap.Encode(outputStream, outputFormat, encodeOptions.quality))
            {
                var optimizedData = outputStream.ToArray();
                
                // Check if optimization actually reduced the size
                if (optimizedData.Length < imageData.Length || supportsWebP)
                {
                    // supportsWebP forces acceptance. A 4,000-byte PNG that becomes 5,000 bytes of
                    // WebP is still returned, with CompressionRatio 1.25, SpaceSaved -1,000 and
                    // PercentageSaved -25.
                    result.Success = true;
                    result.OptimizedData = optimizedData;
                    result.OptimizedSize = optimizedData.Length;
                    result.OutputContentType = outputContentType;
                    result.ConvertedToWebP = supportsWebP;
                    result.CompressionRatio = (double)optimizedData.Length / imageData.Length;
                    result.SpaceSaved = imageData.Length - optimizedData.Length;
                    result.PercentageSaved = (double)result.SpaceSaved / imageData.Length * 100;

                    _logger.LogDebug(
                        "Image optimized: {OriginalSize} -> {OptimizedSize} bytes ({PercentageSaved:F1}% saved), WebP: {WebP}",
                        imageData.Length, optimizedData.Length, result.PercentageSaved, supportsWebP);
                }
                else
                {
                    // The original bytes and content type set at the top remain in result.
                    result.ErrorMessage = "Optimization did not reduce file size";
                }
            }
            else
            {
                result.ErrorMessage = "Failed to encode optimized image";
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error optimizing image");
            result.ErrorMessage = ex.Message;
            return result;
        }
    }

    /// <summary>
    /// A non-empty preferredAlgorithm limits the trial to that one encoding. Null or empty tries
    /// br, gzip and deflate in turn and keeps the smallest output; earlier entries win ties,
    /// because only a strictly smaller size replaces the best.
    /// </summary>
    public async Task<CompressionResult> CompressContentAsync(byte[] content, string? preferredAlgorithm = null)
    {
        var result = new CompressionResult
        {
            Success = false,
            OriginalSize = content.Length,
            CompressedData = content
        };

        // The size gate (default 1024 bytes) runs before any algorithm, so small bodies skip the
        // compression work entirely.
        if (!_config.EnableCompression || content.Length < _config.MinCompressionSize)
        {
            result.ErrorMessage = "Content not suitable for compression";
            return result;
        }

        try
        {
            // Try different compression algorithms and choose the best
            var algorithms = new List<string>();
            
            if (!string.IsNullOrEmpty(preferredAlgorithm))
            {
                algorithms.Add(preferredAlgorithm);
            }
            else
            {
                algorithms.AddRange(new[] { "br", "gzip", "deflate" }); // Prefer Brotli > Gzip > Deflate
            }

            byte[]? bestCompressed = null;
            var bestAlgorithm = "";
            // Starting at the input length means an algorithm is recorded only if it beats the
            // uncompressed size.
            var bestSize = content.Length;

            foreach (var algorithm in algorithms)
            {
                try
                {
                    // An unknown name such as "zstd" throws NotSupportedException. The inner catch
                    // logs a warning and moves on, so a single unknown preference ends in the "No
                    // compression algorithm" message.
                    var compressed = await CompressWithAlgorithmAsync(content, algorithm);
                    if (compressed != null && compressed.Length < bestSize)
                    {
                        bestCompressed = compressed;
                        bestAlgorithm = algorithm;
                        bestSize = compressed.Length;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Failed to compress with {Algorithm}: {Error}", algorithm, ex.Message);
                }
            }

            if (bestCompressed != null && bestSize < content.Length)
            {
                result.Success = true;
                result.CompressedData = bestCompressed;
                result.CompressedSize = bestSize;
                result.Algorithm = bestAlgorithm;
                result.CompressionRatio = (double)bestSize / content.Length;
                result.SpaceSaved = content.Length - bestSize;
                result.PercentageSaved = (double)result.SpaceSaved / content.Length * 100;

                _logger.LogDebug(
                    "Content compressed with {Algorithm}: {OriginalSize} -> {CompressedSize} bytes ({PercentageSaved:F1}% saved)",
                    bestAlgorithm, content.Length, bestSize, result.PercentageSaved);
            }
            else
            {
                result.ErrorMessage = "No compression algorithm reduced file size";
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error compressing content");
            result.ErrorMessage = ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Examines no bytes: contentSize is only copied into the result, and the expected ratios are
    /// fixed per-type fractions from the Estimate helpers.
    /// </summary>
    public ContentOptimizationRecommendations GetOptimizationRecommendations(
        string contentType,
        int contentSize,
        Dictionary<string, string>? clientHeaders = null)
    {
        var recommendations = new ContentOptimizationRecommendations
        {
            ContentType = contentType,
            ContentSize = contentSize
        };

        // Content compression recommendations
        if (ShouldCompressContent(contentType, clientHeaders))
        {
            recommendations.ShouldCompress = true;
            // Always names one encoding, falling back to "gzip" when the header is missing.
            recommendations.RecommendedCompressionAlgorithm = GetBestCompressionAlgorithm(clientHeaders);
            recommendations.ExpectedCompressionRatio = EstimateCompressionRatio(contentType);
        }

        // Image optimization recommendations
        if (IsImageContent(contentType))
        {
            // Only image/ types qualify here, because no file name is passed to IsImageContent.
            recommendations.ShouldOptimizeImages = true;
            
            // Checks only the Accept header; EnableWebPConversion and EnableImageOptimization are
            // not consulted here, unlike in OptimizeImageAsync.
            if (ClientSupportsWebP(clientHeaders))
            {
                recommendations.ShouldConvertToWebP = true;
                recommendations.ExpectedWebPSavings = EstimateWebPSavings(contentType);
            }
            
            recommendations.ExpectedImageOptimizationSavings = EstimateImageOptimizationSavings(contentType);
        }

        // Caching recommendations
        recommendations.ShouldCache = ShouldCacheContent(contentType);
        if (recommendations.ShouldCache)
        {
            recommendations.RecommendedCacheDuration = GetRecommendedCacheDuration(contentType);
        }

        return recommendations;
    }

    /// <summary>
    /// Gate for the whole pipeline. Below MinOptimizationSize nothing is attempted; at or above it,
    /// only image/ types or the listed text types continue.
    /// </summary>
    private bool ShouldOptimizeContent(string contentType, int contentSize)
    {
        if (contentSize < _config.MinOptimizationSize)
            return false;

        return IsImageContent(contentType) || IsCompressibleContent(contentType);
    }

    /// <summary>
    /// The extension is used only when the type is not image/. "photo.JPG" matches because the set
    /// ignores case, while an empty or extensionless name yields false.
    /// </summary>
    private bool IsImageContent(string contentType, string fileName = "")
    {
        if (contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return true;

        if (!string.IsNullOrEmpty(fileName))
        {
            var extension = Path.GetExtension(fileName);
            return _supportedImageFormats.Contains(extension);
        }

        return false;
    }

    /// <summary>
    /// A present Accept-Encoding that names none of gzip, deflate or br, such as "identity", turns
    /// compression off; an absent header allows it. Matching is a substring test on the lowered
    /// value.
    /// </summary>
    private bool ShouldCompressContent(string contentType, Dictionary<string, string>? clientHeaders = null)
    {
        if (!_config.EnableCompression) return false;
        if (!IsCompressibleContent(contentType)) return false;

        // Check if client supports compression
        if (clientHeaders?.TryGetValue("Accept-Encoding", out var acceptEncoding) == true)
        {
            var encoding = acceptEncoding.ToLower();
            return encoding.Contains("gzip") || encoding.Contains("deflate") || encoding.Contains("br");
        }

        return true; // Compress by default for supported content types
    }

    private bool IsCompressibleContent(string contentType)
    {
        // Case-insensitive match of the media type, so parameters such as "; charset=utf-8" in
        // "text/html; charset=utf-8" are ignored.
        return _compressibleContentTypes.Contains(contentType.Split(';')[0].Trim());
    }

    /// <summary>
    /// The key is found with the comparer of the caller's dictionary, so with the default comparer
    /// only the exact key "Accept" is found. The value test ignores case.
    /// </summary>
    private bool ClientSupportsWebP(Dictionary<string, string>? clientHeaders)
    {
        return clientHeaders?.TryGetValue("Accept", out var accept) == true &&
               accept.Contains("image/webp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Names are lowered before matching, so "GZIP" and "Br" work and "brotli" is an alias for
    /// "br". Any other name throws.
    /// </summary>
    private async Task<byte[]?> CompressWithAlgorithmAsync(byte[] content, string algorithm)
    {
        return algorithm.ToLower() switch
        {
            "gzip" => await CompressGzipAsync(content),
            "deflate" => await CompressDeflateAsync(content),
            "br" or "brotli" => await CompressBrotliAsync(content),
            _ => throw new NotSupportedException($"Compression algorithm '{algorithm}' is not supported")
        };
    }

    /// <summary>
    /// The compressor is disposed at the end of the inner block before ToArray, so it writes its
    /// final block and footer into output, and leaveOpen keeps output usable afterwards. The
    /// deflate and Brotli helpers below follow the same order.
    /// </summary>
    private async Task<byte[]> CompressGzipAsync(byte[] content)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, _config.CompressionLevel, leaveOpen: true))
        {
            await gzip.WriteAsync(content, 0, content.Length);
            await gzip.FlushAsync();
        }
        return output.ToArray();
    }

    private async Task<byte[]> CompressDeflateAsync(byte[] content)
    {
        using var output = new MemoryStream();
        using (var deflate = new DeflateStream(output, _config.CompressionLevel, leaveOpen: true))
        {
            await deflate.WriteAsync(content, 0, content.Length);
            await deflate.FlushAsync();
        }
        return output.ToArray();
    }

    private async Task<byte[]> CompressBrotliAsync(byte[] content)
    {
        using var output = new MemoryStream();
        using (var brotli = new BrotliStream(output, _config.CompressionLevel, leaveOpen: true))
        {
            await brotli.WriteAsync(content, 0, content.Length);
            await brotli.FlushAsync();
        }
        return output.ToArray();
    }

    private SKEncodedImageFormat GetOptimalFormat(string contentType)
    {
        // Exact match on the lowered type, so a type with parameters such as "; charset" or an
        // unlisted one like image/tiff falls through to JPEG.
        return contentType.ToLower() switch
        {
            "image/png" => SKEncodedImageFormat.Png,
            "image/jpeg" or "image/jpg" => SKEncodedImageFormat.Jpeg,
            "image/gif" => SKEncodedImageFormat.Gif,
            "image/bmp" => SKEncodedImageFormat.Bmp,
            "image/webp" => SKEncodedImageFormat.Webp,
            _ => SKEncodedImageFormat.Jpeg
        };
    }

    /// <summary>
    /// Maps each format GetOptimalFormat can return back to its media type.
    /// </summary>
    private string GetContentTypeForFormat(SKEncodedImageFormat format)
    {
        return format switch
        {
            SKEncodedImageFormat.Png => "image/png",
            SKEncodedImageFormat.Jpeg => "image/jpeg",
            SKEncodedImageFormat.Gif => "image/gif",
            SKEncodedImageFormat.Bmp => "image/bmp",
            SKEncodedImageFormat.Webp => "image/webp",
            _ => "image/jpeg"
        };
    }

    /// <summary>
    /// JPEG and WebP take their quality from configuration (defaults 85 and 80); PNG and all other
    /// formats get fixed values.
    /// </summary>
    private (int quality, bool compatible) CreateEncodeOptions(SKEncodedImageFormat format)
    {
        return format switch
        {
            SKEncodedImageFormat.Jpeg => (_config.JpegQuality, false),
            SKEncodedImageFormat.Webp => (_config.WebPQuality, false),
            SKEncodedImageFormat.Png => (100, true), // PNG uses lossless compression
            _ => (85, false)
        };
    }

    /// <summary>
    /// Fixed preference of br, then gzip, then deflate, ignoring any q-values in the header. "gzip,
    /// deflate" yields "gzip", and a missing header or one naming none of them also yields "gzip".
    /// </summary>
    private string GetBestCompressionAlgorithm(Dictionary<string, string>? clientHeaders)
    {
        if (clientHeaders?.TryGetValue("Accept-Encoding", out var acceptEncoding) == true)
        {
            var encoding = acceptEncoding.ToLower();
            if (encoding.Contains("br")) return "br";
            if (encoding.Contains("gzip")) return "gzip";
            if (encoding.Contains("deflate")) return "deflate";
        }
        return "gzip"; // Default fallback
    }

    /// <summary>
    /// Expected compressed size as a fraction of the original; 0.2 means CSS should shrink to a
    /// fifth. The match is exact on the lowered type, so a type with parameters gets 0.5.
    /// </summary>
    private double EstimateCompressionRatio(string contentType)
    {
        return contentType.ToLower() switch
        {
            "text/html" => 0.3,
            "text/css" => 0.2,
            "text/javascript" or "application/javascript" => 0.4,
            "application/json" => 0.3,
            "text/xml" or "application/xml" => 0.2,
            _ => 0.5
        };
    }

    /// <summary>
    /// Fraction of the original size expected to be saved by converting to WebP.
    /// </summary>
    private double EstimateWebPSavings(string contentType)
    {
        return contentType.ToLower() switch
        {
            "image/png" => 0.4,
            "image/jpeg" => 0.25,
            _ => 0.3
        };
    }

    /// <summary>
    /// Fraction saved by re-encoding in the same format; BMP is given 0.8.
    /// </summary>
    private double EstimateImageOptimizationSavings(string contentType)
    {
        return contentType.ToLower() switch
        {
            "image/png" => 0.2,
            "image/jpeg" => 0.15,
            "image/bmp" => 0.8,
            _ => 0.1
        };
    }

    /// <summary>
    /// Prefix match, so "text/css; charset=utf-8" and "image/png" qualify while "text/html" does
    /// not.
    /// </summary>
    private bool ShouldCacheContent(string contentType)
    {
        var cacheableTypes = new[] { "text/css", "text/javascript", "application/javascript", 
                                    "image/", "font/", "application/font" };
        
        return cacheableTypes.Any(type => contentType.StartsWith(type, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A type accepted only through a prefix can still get the one-hour default. "text/css;
    /// charset=utf-8" fails the exact match below, and so does "application/font-woff", so both get
    /// 1 hour.
    /// </summary>
    private TimeSpan GetRecommendedCacheDuration(string contentType)
    {
        var contentTypeLower = contentType.ToLower();
        
        if (contentTypeLower.StartsWith("image/"))
            return TimeSpan.FromDays(30);
        
        if (contentTypeLower.StartsWith("font/"))
            return TimeSpan.FromDays(365);
        
        if (contentTypeLower is "text/css" or "text/javascript" or "application/javascript")
            return TimeSpan.FromDays(7);

        return TimeSpan.FromHours(1);
    }

    /// <summary>
    /// Every key sits under TorroZo:Kortex:Performance, and each missing key falls back to the
    /// default shown. CompressionLevel binds from enum names such as "Fastest".
    /// </summary>
    private OptimizationConfig LoadOptimizationConfiguration()
    {
        return new OptimizationConfig
        {
            EnableCompression = _configuration.GetValue<bool>("TorroZo:Kortex:Performance:EnableCompression", true),
            EnableImageOptimization = _configuration.GetValue<bool>("TorroZo:Kortex:Performance:EnableImageOptimization", true),
            EnableWebPConversion = _configuration.GetValue<bool>("TorroZo:Kortex:Performance:EnableWebPConversion", true),
            CompressionLevel = _configuration.GetValue<CompressionLevel>("TorroZo:Kortex:Performance:CompressionLevel", CompressionLevel.Optimal),
            MinCompressionSize = _configuration.GetValue<int>("TorroZo:Kortex:Performance:MinCompressionSize", 1024),
            MinOptimizationSize = _configuration.GetValue<int>("TorroZo:Kortex:Performance:MinOptimizationSize", 512),
            JpegQuality = _configuration.GetValue<int>("TorroZo:Kortex:Performance:JpegQuality", 85),
            WebPQuality = _configuration.GetValue<int>("TorroZo:Kortex:Performance:WebPQuality", 80)
        };
    }
}

/// <summary>
/// Settings snapshot shared by the stages. The Min values are byte counts, and the qualities are
/// encoder values on a 0 to 100 scale.
/// </summary>
public class OptimizationConfig
{
    public bool EnableCompression { get; set; }
    public bool EnableImageOptimization { get; set; }
    public bool EnableWebPConversion { get; set; }
    public CompressionLevel CompressionLevel { get; set; }
    public int MinCompressionSize { get; set; }
    public int MinOptimizationSize { get; set; }
    public int JpegQuality { get; set; }
    public int WebPQuality { get; set; }
}

/// <summary>
/// CompressionRatio is optimized size divided by original size, so lower is better. SpaceSaved and
/// PercentageSaved go negative when the output grew.
/// </summary>
public class ContentOptimizationResult
{
    public bool WasOptimized { get; set; }
    public string OriginalContentType { get; set; } = string.Empty;
    public string OptimizedContentType { get; set; } = string.Empty;
    public int OriginalSize { get; set; }
    public int OptimizedSize { get; set; }
    public byte[] OptimizedContent { get; set; } = Array.Empty<byte>();
    public double CompressionRatio { get; set; }
    public int SpaceSaved { get; set; }
    public double PercentageSaved { get; set; }
    public List<string> OptimizationTechniques { get; set; } = new();
    public string CompressionAlgorithm { get; set; } = string.Empty;
    public string OptimizationReason { get; set; } = string.Empty;
}

/// <summary>
/// OptimizedSize and the savings fields are set only on success; on failure they stay zero while
/// OptimizedData still holds the input.
/// </summary>
public class ImageOptimizationResult
{
    public bool Success { get; set; }
    public int OriginalSize { get; set; }
    public int OptimizedSize { get; set; }
    public byte[] OptimizedData { get; set; } = Array.Empty<byte>();
    public string OutputContentType { get; set; } = string.Empty;
    public bool ConvertedToWebP { get; set; }
    public double CompressionRatio { get; set; }
    public int SpaceSaved { get; set; }
    public double PercentageSaved { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
}

/// <summary>
/// Same ratio convention as above. CompressedSize and Algorithm are filled only when Success is
/// true; otherwise CompressedData is the input.
/// </summary>
public class CompressionResult
{
    public bool Success { get; set; }
    public int OriginalSize { get; set; }
    public int CompressedSize { get; set; }
    public byte[] CompressedData { get; set; } = Array.Empty<byte>();
    public string Algorithm { get; set; } = string.Empty;
    public double CompressionRatio { get; set; }
    public int SpaceSaved { get; set; }
    public double PercentageSaved { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
}

/// <summary>
/// Filled by GetOptimizationRecommendations; fields for sections that did not apply keep their
/// defaults of false, zero or empty.
/// </summary>
public class ContentOptimizationRecommendations
{
    public string ContentType { get; set; } = string.Empty;
    public int ContentSize { get; set; }
    public bool ShouldCompress { get; set; }
    public string RecommendedCompressionAlgorithm { get; set; } = string.Empty;
    public double ExpectedCompressionRatio { get; set; }
    public bool ShouldOptimizeImages { get; set; }
    public bool ShouldConvertToWebP { get; set; }
    public double ExpectedWebPSavings { get; set; }
    public double ExpectedImageOptimizationSavings { get; set; }
    public bool ShouldCache { get; set; }
    public TimeSpan RecommendedCacheDuration { get; set; }
}
