/*
 * Bridges line-based client protocols to an HTTP backend and back. ConvertProtocolAsync decodes
 * the client's bytes as UTF-8, parses a command for the mail protocols, and POSTs a JSON body with
 * X-Protocol headers to a URL built from the backend host, port and a per-protocol path.
 * ConvertHttpToTargetProtocolAsync or ConvertHttpToTcpAsync then turns the HTTP reply into a reply
 * line in the client's dialect. The caller must keep the original request text, because the IMAP
 * reply reuses its tag and ConvertHttpToTcpAsync detects the protocol from it. The TLS steps look
 * up a certificate through the repository and require it to be active, then return the bytes
 * unchanged.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Common.Kortex.Security;
using TorroZo.Data.Repositories.Kortex.Security;
using TorroZo.Services;
using TorroZo.Services.Kortex.Protocols;

namespace TorroZo.Services.Kortex.Proxy;

/// <summary>
/// Converts in two separate calls: a request call that returns the backend's HttpResponseMessage,
/// and a reply call that takes that response back together with the original request text.
/// </summary>
public class ProtocolConverterService : IOEliteService
{
    private readonly ILogger<ProtocolConverterService> _logger;
    /// <summary>
    /// Shared by every conversion; each call builds its own HttpRequestMessage, so no request state
    /// is carried between calls on this client.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Read only by the TLS steps and by nothing else in this class.
    /// </summary>
    private readonly CertificateRepository _certificateRepository;
    private readonly ConcurrentDictionary<string, ProtocolSession> _sessions = new();
    
    public ProtocolConverterService(
        ILogger<ProtocolConverterService> logger,
        HttpClient httpClient,
        CertificateRepository certificateRepository)
    {
        _logger = logger;
        _httpClient = httpClient;
        _certificateRepository = certificateRepository;
    }

    /// <summary>
    /// Only writes two log entries and completes; the conversion methods do not depend on it having
    /// run.
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing Protocol Converter Service...");
        _logger.LogInformation("Protocol Converter Service initialized successfully");
        await Task.CompletedTask;
    }
    
    /// <summary>
    /// Order of work: check the matrix, decode, optionally run TLS termination, then dispatch on
    /// SourceProtocol to a per-protocol request builder. mailConfig is only dereferenced for SMTP,
    /// IMAP and POP3 sources, so for FTP, SSH, TELNET or TCP it is never read. A non-2xx backend
    /// status is not an error here; it is returned as is for the reply converters to map.
    /// </summary>
    public async Task<HttpResponseMessage> ConvertProtocolAsync(
        byte[] sourceData, 
        ProtocolConversionConfig config, 
        MailServerConversionConfig mailConfig,
        string backendHost, 
        int backendPort)
    {
        try
        {
            // Validate conversion support
            if (!config.ConversionMatrix.IsConversionSupported(config.SourceProtocol, config.TargetProtocol))
            {
                throw new NotSupportedException($"Protocol conversion from {config.SourceProtocol} to {config.TargetProtocol} is not supported");
            }

            // Decoded before the TLS step only so the debug log has the byte count; the string is
            // rebuilt after termination because that step may replace sourceData.
            var sourceString = Encoding.UTF8.GetString(sourceData);
            _logger.LogDebug("Converting {SourceProtocol} to {TargetProtocol}: {Length} bytes", 
                config.SourceProtocol, config.TargetProtocol, sourceData.Length);

            // Handle TLS termination before processing
            if (IsTlsProtocol(config.SourceProtocol) && config.TlsConfig.EnableTlsTermination)
            {
                // Runs only when the source is one of the TLS variants and termination is enabled;
                // a plain SMTP source never reaches the certificate lookup, even with
                // EnableTlsTermination set.
                sourceData = await HandleTlsTerminationAsync(sourceData, config.TlsConfig);
                sourceString = Encoding.UTF8.GetString(sourceData);
            }
            
            HttpResponseMessage httpResponse;
            
            // Each plain and TLS variant shares a builder, so SMTPS data is parsed exactly like
            // SMTP data once termination has run.
            switch (config.SourceProtocol)
            {
                case ProtocolType.SMTP:
                case ProtocolType.SMTPS:
                    httpResponse = await ConvertSmtpToHttpAsync(sourceString, mailConfig.Smtp, backendHost, backendPort, config);
                    break;
                    
                case ProtocolType.IMAP:
                case ProtocolType.IMAPS:
                    httpResponse = await ConvertImapToHttpAsync(sourceString, mailConfig.Imap, backendHost, backendPort, config);
                    break;
                    
                case ProtocolType.POP3:
                case ProtocolType.POP3S:
                    httpResponse = await ConvertPop3ToHttpAsync(sourceString, mailConfig.Pop3, backendHost, backendPort, config);
                    break;
                    
                case ProtocolType.FTP:
                case ProtocolType.FTPS:
                    // FTP, SSH, TELNET and TCP are forwarded as whole lines without parsing and go
                    // to fixed /api/protocol paths instead of configured ones.
                    httpResponse = await ConvertFtpToHttpAsync(sourceString, backendHost, backendPort, config);
                    break;
                    
                case ProtocolType.SSH:
                    httpResponse = await ConvertSshToHttpAsync(sourceString, backendHost, backendPort, config);
                    break;
                    
                case ProtocolType.TELNET:
                    httpResponse = await ConvertTelnetToHttpAsync(sourceString, backendHost, backendPort, config);
                    break;
                    
                case ProtocolType.TCP:
                    httpResponse = await ConvertGenericTcpToHttpAsync(sourceString, backendHost, backendPort, config);
                    break;
                    
                // A source that the matrix allows but that has no case here, such as HTTPS, still
                // ends in this exception, which the catch below logs before rethrowing.
                default:
                    throw new NotSupportedException($"Protocol conversion not supported for {config.SourceProtocol}");
            }
            
            return httpResponse;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error converting {SourceProtocol} to {TargetProtocol}", 
                config.SourceProtocol, config.TargetProtocol);
            // Rethrown unchanged, so callers see the original exception type:
            // NotSupportedException, ArgumentException from a failed parse,
            // InvalidOperationException from a certificate check, or an HTTP failure.
            throw;
        }
    }
    
    /// <summary>
    /// The reply dialect follows SourceProtocol, not TargetProtocol, so the client gets an answer
    /// in the protocol it spoke. originalData is read only for an IMAP command's tag.
    /// </summary>
    public async Task<byte[]> ConvertHttpToTargetProtocolAsync(
        HttpResponseMessage httpResponse, 
        ProtocolConversionConfig config,
        MailServerConversionConfig mailConfig,
        string originalData)
    {
        try
        {
            // The body is read once as a string, and every reply builder formats from that string
            // rather than from the stream.
            var responseContent = await httpResponse.Content.ReadAsStringAsync();
            
            byte[] responseData;
            switch (config.SourceProtocol)
            {
                case ProtocolType.SMTP:
                case ProtocolType.SMTPS:
                    responseData = ConvertHttpToSmtpResponse(httpResponse, responseContent, mailConfig.Smtp);
                    break;
                    
                case ProtocolType.IMAP:
                case ProtocolType.IMAPS:
                    responseData = ConvertHttpToImapResponse(httpResponse, responseContent, mailConfig.Imap, originalData);
                    break;
                    
                case ProtocolType.POP3:
                case ProtocolType.POP3S:
                    responseData = ConvertHttpToPop3Response(httpResponse, responseContent, mailConfig.Pop3);
                    break;
                    
                case ProtocolType.FTP:
                case ProtocolType.FTPS:
                    responseData = ConvertHttpToFtpResponse(httpResponse, responseContent);
                    break;
                    
                case ProtocolType.SSH:
                    responseData = ConvertHttpToSshResponse(httpResponse, responseContent);
                    break;
                    
                case ProtocolType.TELNET:
                    responseData = ConvertHttpToTelnetResponse(httpResponse, responseContent);
                    break;
                    
                case ProtocolType.TCP:
                    responseData = ConvertHttpToTcpResponse(httpResponse, responseContent);
                    break;
                    
                default:
                    throw new NotSupportedException($"Protocol conversion not supported for {config.SourceProtocol}");
            }
            
            // Handle TLS initiation for outbound connections
            // This condition tests TargetProtocol, while the termination step tests
            // SourceProtocol. One config can therefore trigger either check, both, or neither.
            if (IsTlsProtocol(config.TargetProtocol) && config.TlsConfig.EnableTlsInitiation)
            {
                // Runs on bytes that are already encoded, so the TLS step sees the finished reply
                // line, including its CRLF.
                responseData = await HandleTlsInitiationAsync(responseData, config.TlsConfig);
            }
            
            return responseData;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error converting HTTP to {TargetProtocol}", config.TargetProtocol);
            throw;
        }
    }
    
    /// <summary>
    /// Chooses the reply dialect by sniffing originalTcpData with DetectProtocolType, not from the
    /// config, so one entry point can answer any of the three mail protocols. Neither the TLS
    /// variants nor TLS initiation is handled here.
    /// </summary>
    public async Task<byte[]> ConvertHttpToTcpAsync(
        HttpResponseMessage httpResponse,
        ProtocolConversionConfig config,
        MailServerConversionConfig mailConfig,
        string originalTcpData)
    {
        try
        {
            // Detection looks only at the start of the original text; for example "a1 SELECT
            // INBOX" is detected as IMAP and gets "a1 OK ..." or "a1 NO ...".
            var originalProtocol = DetectProtocolType(Encoding.UTF8.GetBytes(originalTcpData));
            var responseContent = await httpResponse.Content.ReadAsStringAsync();
            
            byte[] responseData;
            // DetectProtocolType tests SMTP first, so a POP3 "QUIT", "NOOP" or "RSET" line is
            // answered in SMTP form, such as "250 ...", rather than "+OK ...".
            switch (originalProtocol)
            {
                case ProtocolType.SMTP:
                    responseData = ConvertHttpToSmtpResponse(httpResponse, responseContent, mailConfig.Smtp);
                    break;
                    
                case ProtocolType.IMAP:
                    responseData = ConvertHttpToImapResponse(httpResponse, responseContent, mailConfig.Imap, originalTcpData);
                    break;
                    
                case ProtocolType.POP3:
                    responseData = ConvertHttpToPop3Response(httpResponse, responseContent, mailConfig.Pop3);
                    break;
                    
                // Text that matches no mail pattern is detected as TCP and lands here, so generic
                // TCP data cannot be answered through this method.
                default:
                    throw new NotSupportedException($"Protocol conversion not supported for {originalProtocol}");
            }
            
            return responseData;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error converting HTTP to TCP");
            throw;
        }
    }
    
    /// <summary>
    /// Builds one POST per SMTP line. The body carries the parsed command, its parameters and the
    /// line without its trailing CR/LF, and X-Command repeats the command for routing without
    /// reading the body.
    /// </summary>
    private async Task<HttpResponseMessage> ConvertSmtpToHttpAsync(
        string smtpData, 
        SmtpToHttpConfig smtpConfig, 
        string backendHost, 
        int backendPort,
        ProtocolConversionConfig config)
    {
        // ParseSmtpCommand accepts any text, including an empty line, which gives an empty command
        // that is then sent to the /command fallback.
        var smtpCommand = ParseSmtpCommand(smtpData);
        if (smtpCommand == null)
        {
            throw new ArgumentException("Invalid SMTP command");
        }
        
        var httpRequest = new HttpRequestMessage();
        
        // Determine target URL based on SMTP command
        var scheme = config.TargetProtocol == ProtocolType.HTTPS ? "https" : "http";
        
        // The command is already upper-cased, so an upper-case key always matches; a lower-case
        // key matches only if the dictionary's comparer ignores case.
        if (smtpConfig.CommandMapping.TryGetValue(smtpCommand.Command, out var endpoint))
        {
            var url = $"{scheme}://{backendHost}:{backendPort}{smtpConfig.BaseUrl}/{endpoint}";
            httpRequest.RequestUri = new Uri(url);
            httpRequest.Method = HttpMethod.Post;
        }
        else
        {
            // Default endpoint for unknown commands
            var url = $"{scheme}://{backendHost}:{backendPort}{smtpConfig.BaseUrl}/command";
            httpRequest.RequestUri = new Uri(url);
            httpRequest.Method = HttpMethod.Post;
        }
        
        // Convert SMTP data to JSON
        var jsonData = JsonSerializer.Serialize(new {
            command = smtpCommand.Command,
            parameters = smtpCommand.Parameters,
            rawData = smtpData.TrimEnd('\r', '\n')
        });
        
        // Only an exact HTTPS target selects https above; any other target, including HTTP, uses
        // http.
        httpRequest.Content = new StringContent(jsonData, Encoding.UTF8, "application/json");
        httpRequest.Headers.Add("X-Protocol", "SMTP");
        httpRequest.Headers.Add("X-Command", smtpCommand.Command);
        
        _logger.LogDebug("Sending SMTP command {Command} to HTTP endpoint {Url}", 
            smtpCommand.Command, httpRequest.RequestUri);
        
        // SendAsync throws only on transport failure or cancellation; HTTP error statuses come
        // back as a normal response.
        return await _httpClient.SendAsync(httpRequest);
    }
    
    /// <summary>
    /// Same shape as the SMTP builder, but the IMAP tag is sent as well, so the backend sees which
    /// client command it is answering.
    /// </summary>
    private async Task<HttpResponseMessage> ConvertImapToHttpAsync(
        string imapData, 
        ImapToHttpConfig imapConfig, 
        string backendHost, 
        int backendPort,
        ProtocolConversionConfig config)
    {
        // A tag that contains characters other than letters and digits, such as "A.1", fails the
        // parse, and this method throws ArgumentException.
        var imapCommand = ParseImapCommand(imapData);
        if (imapCommand == null)
        {
            throw new ArgumentException("Invalid IMAP command");
        }
        
        var httpRequest = new HttpRequestMessage();
        
        // Determine target URL based on IMAP command
        var scheme = config.TargetProtocol == ProtocolType.HTTPS ? "https" : "http";
        
        // Unmapped IMAP commands share the BaseUrl + "/command" endpoint with the other unknown
        // commands.
        if (imapConfig.CommandMapping.TryGetValue(imapCommand.Command, out var endpoint))
        {
            var url = $"{scheme}://{backendHost}:{backendPort}{imapConfig.BaseUrl}/{endpoint}";
            httpRequest.RequestUri = new Uri(url);
            httpRequest.Method = HttpMethod.Post;
        }
        else
        {
            // Default endpoint for unknown commands
            var url = $"{scheme}://{backendHost}:{backendPort}{imapConfig.BaseUrl}/command";
            httpRequest.RequestUri = new Uri(url);
            httpRequest.Method = HttpMethod.Post;
        }
        
        // Convert IMAP data to JSON
        var jsonData = JsonSerializer.Serialize(new {
            tag = imapCommand.Tag,
            command = imapCommand.Command,
            parameters = imapCommand.Parameters,
            rawData = imapData.TrimEnd('\r', '\n')
        });
        
        httpRequest.Content = new StringContent(jsonData, Encoding.UTF8, "application/json");
        httpRequest.Headers.Add("X-Protocol", "IMAP");
        httpRequest.Headers.Add("X-Command", imapCommand.Command);
        // The tag goes both into the body and into a header so the backend can echo it;
        // ConvertHttpToImapResponse answers with this tag.
        httpRequest.Headers.Add("X-Tag", imapCommand.Tag);
        
        _logger.LogDebug("Sending IMAP command {Tag} {Command} to HTTP endpoint {Url}", 
            imapCommand.Tag, imapCommand.Command, httpRequest.RequestUri);
        
        // The response is returned with no check of its status; ConvertHttpToImapResponse turns
        // any non-2xx status into NO.
        return await _httpClient.SendAsync(httpRequest);
    }
    
    /// <summary>
    /// This four-argument overload always builds an http URL, whatever the target protocol; the
    /// dispatch in ConvertProtocolAsync passes the config and so binds to the five-argument
    /// overload below.
    /// </summary>
    private async Task<HttpResponseMessage> ConvertPop3ToHttpAsync(
        string pop3Data, 
        Pop3ToHttpConfig pop3Config, 
        string backendHost, 
        int backendPort)
    {
        var pop3Command = ParsePop3Command(pop3Data);
        if (pop3Command == null)
        {
            throw new ArgumentException("Invalid POP3 command");
        }
        
        var httpRequest = new HttpRequestMessage();
        
        // Determine target URL based on POP3 command
        if (pop3Config.CommandMapping.TryGetValue(pop3Command.Command, out var endpoint))
        {
            // The scheme is fixed to http here, unlike every other builder in this class.
            var url = $"http://{backendHost}:{backendPort}{pop3Config.BaseUrl}/{endpoint}";
            httpRequest.RequestUri = new Uri(url);
            httpRequest.Method = HttpMethod.Post;
        }
        else
        {
            // Default endpoint for unknown commands
            var url = $"http://{backendHost}:{backendPort}{pop3Config.BaseUrl}/command";
            httpRequest.RequestUri = new Uri(url);
            httpRequest.Method = HttpMethod.Post;
        }
        
        // Convert POP3 data to JSON
        var jsonData = JsonSerializer.Serialize(new {
            command = pop3Command.Command,
            parameters = pop3Command.Parameters,
            rawData = pop3Data.TrimEnd('\r', '\n')
        });
        
        httpRequest.Content = new StringContent(jsonData, Encoding.UTF8, "application/json");
        httpRequest.Headers.Add("X-Protocol", "POP3");
        httpRequest.Headers.Add("X-Command", pop3Command.Command);
        
        _logger.LogDebug("Sending POP3 command {Command} to HTTP endpoint {Url}", 
            pop3Command.Command, httpRequest.RequestUri);
        
        return await _httpClient.SendAsync(httpRequest);
    }
    
    /// <summary>
    /// The mapping is checked first, so a configured entry overrides the default rule, even for a
    /// success status.
    /// </summary>
    private byte[] ConvertHttpToSmtpResponse(HttpResponseMessage httpResponse, string responseContent, SmtpToHttpConfig smtpConfig)
    {
        // Convert HTTP response to SMTP response
        var statusCode = (int)httpResponse.StatusCode;
        // An HTTP status missing from the mapping becomes 250 when it is a success, else 421 for a
        // server error and 550 for any other. For example, an unmapped 418 is sent as "550 <body>".
        var smtpResponseCode = smtpConfig.ResponseCodeMapping.TryGetValue(statusCode, out var code) ? code
            : httpResponse.IsSuccessStatusCode ? 250 : statusCode >= 500 ? 421 : 550;
        
        // The body text follows the code as is, for example "250 queued" from a 200 reply with
        // body "queued".
        var smtpResponse = $"{smtpResponseCode} {responseContent}\r\n";
        return Encoding.UTF8.GetBytes(smtpResponse);
    }
    
    private byte[] ConvertHttpToImapResponse(HttpResponseMessage httpResponse, string responseContent, ImapToHttpConfig imapConfig, string originalData)
    {
        // Convert HTTP response to IMAP response
        var statusText = httpResponse.IsSuccessStatusCode ? "OK" : "NO";
        // The reply is the tagged completion of the request ("a1 OK ..." or "a1 NO ..."); a line
        // without a tag gets an untagged one ("* OK ..."). Any 2xx status counts as OK.
        var tag = ParseImapCommand(originalData)?.Tag ?? "*";
        // For a request "a1 FETCH 1 BODY[]" and a 404 reply with body "missing" this gives "a1 NO
        // missing\r\n". The IMAP config argument is not read.
        var imapResponse = $"{tag} {statusText} {responseContent}\r\n";
        return Encoding.UTF8.GetBytes(imapResponse);
    }
    
    private byte[] ConvertHttpToPop3Response(HttpResponseMessage httpResponse, string responseContent, Pop3ToHttpConfig pop3Config)
    {
        // Convert HTTP response to POP3 response
        var statusCode = (int)httpResponse.StatusCode;
        // An unmapped status falls back to "+OK" when it is a success, else to "-ERR".
        var pop3Status = pop3Config.ResponseCodeMapping.TryGetValue(statusCode, out var status) ? status
            : httpResponse.IsSuccessStatusCode ? "+OK" : "-ERR";
        
        // For example a 200 reply with body "2 320" and no mapping entry becomes "+OK 2 320\r\n".
        var pop3Response = $"{pop3Status} {responseContent}\r\n";
        return Encoding.UTF8.GetBytes(pop3Response);
    }
    
    /// <summary>
    /// Classifies by regular expressions anchored at the start of the whole string, tested in a
    /// fixed order: SMTP, then IMAP, then POP3, then generic TCP.
    /// </summary>
    private ProtocolType DetectProtocolType(byte[] data)
    {
        // Order decides shared words: NOOP, RSET and QUIT are in the SMTP pattern, so they never
        // reach the POP3 test. A bare "LIST 1" fails the IMAP pattern, because "1" is not an IMAP
        // command word, and falls through to POP3.
        var dataString = Encoding.UTF8.GetString(data);
        
        // Simple protocol detection based on common patterns
        if (Regex.IsMatch(dataString, @"^(220|EHLO|HELO|MAIL|RCPT|DATA|QUIT|RSET|NOOP|VRFY|EXPN|HELP|AUTH)", RegexOptions.IgnoreCase))
        {
            // The SMTP pattern matches prefixes only, so any line starting with one of its words,
            // such as "DATAX", also counts as SMTP.
            return ProtocolType.SMTP;
        }
        
        if (Regex.IsMatch(dataString, @"^\* OK|^[A-Z0-9]+ (LOGIN|SELECT|EXAMINE|CREATE|DELETE|RENAME|LIST|STATUS|APPEND|FETCH|STORE|COPY|UID|CAPABILITY|NOOP|LOGOUT)", RegexOptions.IgnoreCase))
        {
            // Either an untagged server greeting "* OK" or a tag followed by a known command word,
            // such as "a1 LOGIN".
            return ProtocolType.IMAP;
        }
        
        if (Regex.IsMatch(dataString, @"^(USER|PASS|APOP|STAT|LIST|RETR|DELE|NOOP|RSET|QUIT|TOP|UIDL|CAPA)", RegexOptions.IgnoreCase))
        {
            return ProtocolType.POP3;
        }
        
        // Anything else, including empty input, is reported as generic TCP.
        return ProtocolType.TCP; // Default to generic TCP
    }
    
    private SmtpCommand ParseSmtpCommand(string data)
    {
        var parts = data.TrimEnd('\r', '\n').Split(' ', 2);
        if (parts.Length == 0)
        {
            return null;
        }
        
        return new SmtpCommand
        {
            Command = parts[0].ToUpper(),
            Parameters = parts.Length > 1 ? parts[1] : string.Empty
        };
    }
    
    /// <summary>
    /// Returns null when the text does not fit "tag command [params]". ConvertImapToHttpAsync
    /// treats null as an error, while ConvertHttpToImapResponse falls back to the "*" tag.
    /// </summary>
    private ImapCommand ParseImapCommand(string data)
    {
        var cleanData = data.TrimEnd('\r', '\n');
        // Group 1 is "*" or letters and digits, group 2 is letters only, and group 3 is the
        // optional rest. For example "a1 select INBOX" gives Tag "a1", Command "SELECT" and
        // Parameters "INBOX".
        var match = Regex.Match(cleanData, @"^(\*|[A-Z0-9]+)\s+([A-Z]+)(?:\s+(.*))?$", RegexOptions.IgnoreCase);
        
        if (!match.Success)
        {
            return null;
        }
        
        return new ImapCommand
        {
            Tag = match.Groups[1].Value,
            Command = match.Groups[2].Value.ToUpper(),
            Parameters = match.Groups[3].Success ? match.Groups[3].Value : string.Empty
        };
    }
    
    /// <summary>
    /// Same first-space split as the SMTP parser, so "RETR 3" gives Command "RETR" and Parameters
    /// "3".
    /// </summary>
    private Pop3Command ParsePop3Command(string data)
    {
        var parts = data.TrimEnd('\r', '\n').Split(' ', 2);
        if (parts.Length == 0)
        {
            return null;
        }
        
        return new Pop3Command
        {
            Command = parts[0].ToUpper(),
            Parameters = parts.Length > 1 ? parts[1] : string.Empty
        };
    }

    /// <summary>
    /// This is the overload the POP3 dispatch uses, and it follows the same scheme rule as the SMTP
    /// and IMAP builders.
    /// </summary>
    private async Task<HttpResponseMessage> ConvertPop3ToHttpAsync(
        string pop3Data,
        Pop3ToHttpConfig pop3Config,
        string backendHost,
        int backendPort,
        ProtocolConversionConfig config)
    {
        var pop3Command = ParsePop3Command(pop3Data);
        if (pop3Command == null)
        {
            throw new ArgumentException("Invalid POP3 command");
        }

        var httpRequest = new HttpRequestMessage();

        // An exact HTTPS target gives https; every other target gives http.
        var scheme = config.TargetProtocol == ProtocolType.HTTPS ? "https" : "http";

        if (pop3Config.CommandMapping.TryGetValue(pop3Command.Command, out var endpoint))
        {
            var url = $"{scheme}://{backendHost}:{backendPort}{pop3Config.BaseUrl}/{endpoint}";
            httpRequest.RequestUri = new Uri(url);
            httpRequest.Method = HttpMethod.Post;
        }
        else
        {
            var url = $"{scheme}://{backendHost}:{backendPort}{pop3Config.BaseUrl}/command";
            httpRequest.RequestUri = new Uri(url);
            httpRequest.Method = HttpMethod.Post;
        }

        var jsonData = JsonSerializer.Serialize(new
        {
            command = pop3Command.Command,
            parameters = pop3Command.Parameters,
            rawData = pop3Data.TrimEnd('\r', '\n')
        });

        httpRequest.Content = new StringContent(jsonData, Encoding.UTF8, "application/json");
        httpRequest.Headers.Add("X-Protocol", "POP3");
        httpRequest.Headers.Add("X-Command", pop3Command.Command);

        return await _httpClient.SendAsync(httpRequest);
    }

    /// <summary>
    /// Sends the whole FTP line unparsed to a fixed path; BaseUrl and command mappings do not apply
    /// to FTP.
    /// </summary>
    private async Task<HttpResponseMessage> ConvertFtpToHttpAsync(
        string ftpData,
        string backendHost,
        int backendPort,
        ProtocolConversionConfig config)
    {
        var httpRequest = new HttpRequestMessage();
        var scheme = config.TargetProtocol == ProtocolType.HTTPS ? "https" : "http";
        var url = $"{scheme}://{backendHost}:{backendPort}/api/protocol/ftp/command";
        
        httpRequest.RequestUri = new Uri(url);
        httpRequest.Method = HttpMethod.Post;
        
        // The command and rawData fields carry the same trimmed line, so the backend does the
        // splitting.
        var jsonData = JsonSerializer.Serialize(new {
            command = ftpData.TrimEnd('\r', '\n'),
            rawData = ftpData.TrimEnd('\r', '\n')
        });
        
        httpRequest.Content = new StringContent(jsonData, Encoding.UTF8, "application/json");
        httpRequest.Headers.Add("X-Protocol", "FTP");
        
        return await _httpClient.SendAsync(httpRequest);
    }
    
    /// <summary>
    /// Same fixed-path pattern as FTP, and the text was decoded as UTF-8, so binary SSH packet
    /// bytes that are not valid UTF-8 are replaced during decoding.
    /// </summary>
    private async Task<HttpResponseMessage> ConvertSshToHttpAsync(
        string sshData,
        string backendHost,
        int backendPort,
        ProtocolConversionConfig config)
    {
        var httpRequest = new HttpRequestMessage();
        var scheme = config.TargetProtocol == ProtocolType.HTTPS ? "https" : "http";
        var url = $"{scheme}://{backendHost}:{backendPort}/api/protocol/ssh/command";
        
        httpRequest.RequestUri = new Uri(url);
        httpRequest.Method = HttpMethod.Post;
        
        var jsonData = JsonSerializer.Serialize(new {
            command = sshData.TrimEnd('\r', '\n'),
            rawData = sshData.TrimEnd('\r', '\n')
        });
        
        httpRequest.Content = new StringContent(jsonData, Encoding.UTF8, "application/json");
        httpRequest.Headers.Add("X-Protocol", "SSH");
        
        return await _httpClient.SendAsync(httpRequest);
    }
    
    /// <summary>
    /// Same fixed-path pattern as FTP; telnet option bytes pass through only as far as UTF-8
    /// decoding keeps them.
    /// </summary>
    private async Task<HttpResponseMessage> ConvertTelnetToHttpAsync(
        string telnetData,
        string backendHost,
        int backendPort,
        ProtocolConversionConfig config)
    {
        var httpRequest = new HttpRequestMessage();
        var scheme = config.TargetProtocol == ProtocolType.HTTPS ? "https" : "http";
        var url = $"{scheme}://{backendHost}:{backendPort}/api/protocol/telnet/command";
        
        httpRequest.RequestUri = new Uri(url);
        httpRequest.Method = HttpMethod.Post;
        
        var jsonData = JsonSerializer.Serialize(new {
            command = telnetData.TrimEnd('\r', '\n'),
            rawData = telnetData.TrimEnd('\r', '\n')
        });
        
        httpRequest.Content = new StringContent(jsonData, Encoding.UTF8, "application/json");
        httpRequest.Headers.Add("X-Protocol", "TELNET");
        
        return await _httpClient.SendAsync(httpRequest);
    }
    
    /// <summary>
    /// Uses the "data" field instead of "command" and the /tcp/data path; otherwise the same as the
    /// other unparsed builders.
    /// </summary>
    private async Task<HttpResponseMessage> ConvertGenericTcpToHttpAsync(
        string tcpData,
        string backendHost,
        int backendPort,
        ProtocolConversionConfig config)
    {
        var httpRequest = new HttpRequestMessage();
        var scheme = config.TargetProtocol == ProtocolType.HTTPS ? "https" : "http";
        var url = $"{scheme}://{backendHost}:{backendPort}/api/protocol/tcp/data";
        
        httpRequest.RequestUri = new Uri(url);
        httpRequest.Method = HttpMethod.Post;
        
        var jsonData = JsonSerializer.Serialize(new {
            data = tcpData.TrimEnd('\r', '\n'),
            rawData = tcpData.TrimEnd('\r', '\n')
        });
        
        httpRequest.Content = new StringContent(jsonData, Encoding.UTF8, "application/json");
        httpRequest.Headers.Add("X-Protocol", "TCP");
        
        return await _httpClient.SendAsync(httpRequest);
    }
    
    /// <summary>
    /// Collapses every status to two FTP codes: 2xx becomes "200", anything else "500".
    /// </summary>
    private byte[] ConvertHttpToFtpResponse(HttpResponseMessage httpResponse, string responseContent)
    {
        var ftpResponse = $"{(httpResponse.IsSuccessStatusCode ? "200" : "500")} {responseContent}\r\n";
        return Encoding.UTF8.GetBytes(ftpResponse);
    }
    
    /// <summary>
    /// No line terminator is added, unlike the mail and FTP replies; a failure is marked only by
    /// the "ERROR: " prefix.
    /// </summary>
    private byte[] ConvertHttpToSshResponse(HttpResponseMessage httpResponse, string responseContent)
    {
        var sshResponse = httpResponse.IsSuccessStatusCode ? responseContent : $"ERROR: {responseContent}";
        return Encoding.UTF8.GetBytes(sshResponse);
    }
    
    /// <summary>
    /// Same rule as the SSH reply: the body as is on success, "ERROR: " plus the body otherwise,
    /// with no CRLF.
    /// </summary>
    private byte[] ConvertHttpToTelnetResponse(HttpResponseMessage httpResponse, string responseContent)
    {
        var telnetResponse = httpResponse.IsSuccessStatusCode ? responseContent : $"ERROR: {responseContent}";
        return Encoding.UTF8.GetBytes(telnetResponse);
    }
    
    /// <summary>
    /// The status code is ignored, so an error body reaches the client looking the same as a
    /// success body.
    /// </summary>
    private byte[] ConvertHttpToTcpResponse(HttpResponseMessage httpResponse, string responseContent)
    {
        // Generic TCP response conversion
        return Encoding.UTF8.GetBytes(responseContent);
    }
    
    /// <summary>
    /// HTTPS counts as TLS, so an HTTPS target together with EnableTlsInitiation triggers the
    /// initiation step on the reply path.
    /// </summary>
    private bool IsTlsProtocol(ProtocolType protocol)
    {
        return protocol == ProtocolType.HTTPS ||
               protocol == ProtocolType.SMTPS ||
               protocol == ProtocolType.IMAPS ||
               protocol == ProtocolType.POP3S ||
               protocol == ProtocolType.FTPS;
    }
    
    /// <summary>
    /// Checks the configured certificate and then returns the input bytes unchanged. A missing ID
    /// lets the data through with a warning, while a missing or inactive certificate stops the
    /// conversion.
    /// </summary>
    private async Task<byte[]> HandleTlsTerminationAsync(byte[] encryptedData, TlsConversionConfig tlsConfig)
    {
        try
        {
            // No certificate ID is a soft case: a warning is logged and processing continues with
            // the data as received.
            if (!tlsConfig.TerminationCertificateId.HasValue)
            {
                _logger.LogWarning("TLS termination requested but no certificate ID provided");
                return encryptedData; // Return unchanged if no certificate
            }

            _logger.LogDebug("TLS termination processing for certificate {CertificateId}", 
                tlsConfig.TerminationCertificateId);
            
            // Get the certificate from database
            var certificate = await _certificateRepository.GetByIdAsync(tlsConfig.TerminationCertificateId.Value);
            // Thrown inside the try, so it is logged here, again by the catch below, and once more
            // by ConvertProtocolAsync.
            if (certificate == null)
            {
                _logger.LogError("Certificate {CertificateId} not found for TLS termination", 
                    tlsConfig.TerminationCertificateId);
                throw new InvalidOperationException($"Certificate {tlsConfig.TerminationCertificateId} not found");
            }
            
            // Any status other than Active fails, so expired or revoked certificates stop the
            // request, not just missing ones.
            if (certificate.Status != CertificateStatus.Active)
            {
                _logger.LogError("Certificate {CertificateId} is not active (status: {Status})", 
                    tlsConfig.TerminationCertificateId, certificate.Status);
                throw new InvalidOperationException($"Certificate {tlsConfig.TerminationCertificateId} is not active");
            }
            
            _logger.LogDebug("TLS termination processed using certificate {CommonName}", 
                certificate.CommonName);
            
            // The same array that came in is returned, so the caller re-decodes identical bytes.
            return encryptedData;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during TLS termination");
            throw;
        }
    }
    
    /// <summary>
    /// Mirrors the termination check for the outbound side, reading InitiationCertificateId
    /// instead, and also returns its input unchanged.
    /// </summary>
    private async Task<byte[]> HandleTlsInitiationAsync(byte[] plainData, TlsConversionConfig tlsConfig)
    {
        try
        {
            if (!tlsConfig.InitiationCertificateId.HasValue)
            {
                _logger.LogWarning("TLS initiation requested but no certificate ID provided");
                return plainData; // Return unchanged if no certificate
            }

            _logger.LogDebug("TLS initiation processing for certificate {CertificateId}", 
                tlsConfig.InitiationCertificateId);
            
            // Get the certificate from database
            var certificate = await _certificateRepository.GetByIdAsync(tlsConfig.InitiationCertificateId.Value);
            if (certificate == null)
            {
                _logger.LogError("Certificate {CertificateId} not found for TLS initiation", 
                    tlsConfig.InitiationCertificateId);
                throw new InvalidOperationException($"Certificate {tlsConfig.InitiationCertificateId} not found");
            }
            
            if (certificate.Status != CertificateStatus.Active)
            {
                _logger.LogError("Certificate {CertificateId} is not active (status: {Status})", 
                    tlsConfig.InitiationCertificateId, certificate.Status);
                throw new InvalidOperationException($"Certificate {tlsConfig.InitiationCertificateId} is not active");
            }
            
            _logger.LogDebug("TLS initiation processed using certificate {CommonName}", 
                certificate.CommonName);
            
            // The converted reply bytes pass through as they are once the certificate checks
            // succeed.
            return plainData;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during TLS initiation");
            throw;
        }
    }

    
    /// <summary>
    /// Returns null instead of throwing, both when there is no data and when parsing fails, so a
    /// caller has to check for null.
    /// </summary>
    private X509Certificate2 CreateX509Certificate(TorroZo.Common.Kortex.Security.Certificate certificate)
    {
        try
        {
            // This check reads the string field first, so a certificate whose string is empty
            // returns null even if CertificateDataBytes holds data.
            if (string.IsNullOrEmpty(certificate.CertificateData))
            {
                _logger.LogWarning("Certificate {CertificateId} has no certificate data", certificate.Id);
                return null;
            }
            
            // Raw bytes take priority over the string; the string is decoded only when the byte
            // array is null or empty.
            if (certificate.CertificateDataBytes?.Length > 0)
            {
                return new X509Certificate2(certificate.CertificateDataBytes);
            }
            
            // Assume it's base64 encoded
            var certBytes = Convert.FromBase64String(certificate.CertificateData);
            // Convert.FromBase64String throws FormatException on text that is not Base64, and the
            // constructor throws on bytes it cannot parse; both end in the catch below.
            return new X509Certificate2(certBytes);
        }
        catch (Exception ex)
        {
            // Every failure is logged with the certificate ID and then turned into a null result.
            _logger.LogError(ex, "Error creating X509Certificate2 from certificate {CertificateId}", certificate.Id);
            return null;
        }
    }
}
