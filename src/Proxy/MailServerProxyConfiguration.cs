/*
 * Builds ProxyConfiguration objects that describe raw TCP listeners for SMTP, IMAP and POP3, each
 * converted to HTTP calls under a protocol-specific base path. The three factories share one
 * shape: one enabled backend, protocol conversion with in-memory sessions, and a mail-conversion
 * block where only the matching protocol section is set. The enableTls flag picks the TLS source
 * protocol and fills both TLS blocks. CreateStandardMailServerProxies calls the factories to build
 * seven configurations for one domain and backend.
 */
using TorroZo.Common.Kortex.Dns;
using TorroZo.Common.Kortex.Proxy;

namespace TorroZo.Services.Kortex.Proxy;

/// <summary>
/// Helper class for creating mail server proxy configurations with protocol conversion
/// </summary>
public static class MailServerProxyConfiguration
{
	/// <summary>
	/// Create SMTP proxy configuration with STARTTLS support
	/// </summary>
	public static ProxyConfiguration CreateSmtpProxy(
		string domain,
		int listenPort,
		string backendHost,
		int backendPort,
		bool enableTls = false)
	{
		// enableTls changes three values together: SourceProtocol becomes SMTP_SUBMISSION_TLS, the
		// conversion TlsConfig gets TLS 1.2 to 1.3 termination instead of a default-constructed
		// object, and the top-level TlsConfig is set instead of null. Because Type is TCP_RAW,
		// DynamicPortManager.AddPortAsync takes its raw-port branch for this ListenPort, unless
		// another configuration on the same port is HTTP, HTTPS or WebSocket. ResponseCodeMapping
		// is many-to-one: 403 and 404 both give 550, 500 and 503 both give 421, and codes such as
		// 201 have no entry.
		var config = new ProxyConfiguration
		{
			Name = $"SMTP Proxy - {domain}:{listenPort}",
			Domain = domain,
			Type = ProxyType.TCP_RAW,
			ListenPort = listenPort,
			Status = TorroZo.EntityStatus.Active,
			Priority = 100,
			LoadBalancingStrategy = LoadBalancingStrategy.RoundRobin,
			Backends = new List<ProxyBackend>
			{
				new()
				{
					// This is the only backend, so round-robin has one choice and the weight of
					// 100 has no effect on selection. Host and port are taken from the caller
					// without checks.
					Name = "SMTP Backend",
					Host = backendHost,
					Port = backendPort,
					Enabled = true,
					Weight = 100,
					MaxConnections = 1000,
					ConnectionTimeoutSeconds = 30,
					ReadTimeoutSeconds = 60
				}
			},
			ProtocolConversion = new ProtocolConversionConfig
			{
				Enabled = true,
				SourceProtocol = enableTls ? ProtocolType.SMTP_SUBMISSION_TLS : ProtocolType.SMTP_SUBMISSION,
				TargetProtocol = ProtocolType.HTTP, // SMTP → HTTP conversion
				BufferSize = 8192,
				ConversionTimeoutSeconds = 30,
				SessionManagement = new SessionManagementConfig
				{
					Enabled = true,
					SessionTimeoutSeconds = 300, // 5 minutes
					MaxConcurrentSessions = 1000,
					StorageType = SessionStorageType.InMemory
				},
				TlsConfig = enableTls
					? new TlsConversionConfig
					{
						EnableTlsTermination = true,
						MinimumTlsVersion = TlsVersion.TLS_1_2,
						MaximumTlsVersion = TlsVersion.TLS_1_3
					}
					: new TlsConversionConfig()
			},
			// Mail-specific conversion settings
			MailServerConversion = new MailServerConversionConfig
			{
				Smtp = new SmtpToHttpConfig
				{
					BaseUrl = "/api/protocol/smtp",
					CommandMapping = new Dictionary<string, string>
					{
						{ "EHLO", "ehlo" },
						{ "HELO", "helo" },
						{ "MAIL", "mail" },
						{ "RCPT", "rcpt" },
						{ "DATA", "data" },
						{ "QUIT", "quit" },
						{ "RSET", "rset" },
						{ "NOOP", "noop" },
						{ "VRFY", "vrfy" },
						{ "EXPN", "expn" },
						{ "HELP", "help" },
						{ "AUTH", "auth" }
					},
					ResponseCodeMapping = new Dictionary<int, int>
					{
						{ 200, 250 }, // API success → SMTP OK
						{ 400, 500 }, // API bad request → SMTP syntax error
						{ 401, 530 }, // API unauthorized → SMTP auth required
						{ 403, 550 }, // API forbidden → SMTP permanent failure
						{ 404, 550 }, // API not found → SMTP permanent failure
						{ 500, 421 }, // API error → SMTP temporary failure
						{ 503, 421 }  // API unavailable → SMTP service unavailable
					},
					EnableCommandBuffering = true,
					MaxCommandBufferSize = 1048576
				}
			},
			// TLS configuration for HTTPS backend communication
			TlsConfig = enableTls ? new ProxyTlsConfig
			{
				EnableTlsTermination = true,
				MinimumTlsVersion = TlsVersion.TLS_1_2,
				EnableHttp2 = false,
				ForceHttpsRedirect = false
			} : null
		};

		// The dictionaries use the default case-sensitive string comparer, so lookups must use the
		// uppercase verbs exactly as keyed. A duplicate key in any of these initializers throws
		// ArgumentException each time the method runs.
		return config;
	}

	/// <summary>
	/// Create IMAP proxy configuration with TLS support
	/// </summary>
	public static ProxyConfiguration CreateImapProxy(
		string domain,
		int listenPort,
		string backendHost,
		int backendPort,
		bool enableTls = false)
	{
		// This has the same shape as the SMTP factory, with IMAP_SSL as the TLS source protocol.
		// In CommandMapping, LOGIN maps to authenticate instead of its lowercase name.
		// ResponseStatusMapping maps each status word to itself. Tag tracking is on with
		// MaxTagLength 32.
		var config = new ProxyConfiguration
		{
			Name = $"IMAP Proxy - {domain}:{listenPort}",
			Domain = domain,
			Type = ProxyType.TCP_RAW,
			ListenPort = listenPort,
			Status = TorroZo.EntityStatus.Active,
			Priority = 100,
			LoadBalancingStrategy = LoadBalancingStrategy.RoundRobin,
			Backends = new List<ProxyBackend>
			{
				new()
				{
					// The backend limits match the SMTP and POP3 factories: 1000 connections, 30
					// seconds to connect and 60 seconds to read.
					Name = "IMAP Backend",
					Host = backendHost,
					Port = backendPort,
					Enabled = true,
					Weight = 100,
					MaxConnections = 1000,
					ConnectionTimeoutSeconds = 30,
					ReadTimeoutSeconds = 60
				}
			},
			ProtocolConversion = new ProtocolConversionConfig
			{
				Enabled = true,
				SourceProtocol = enableTls ? ProtocolType.IMAP_SSL : ProtocolType.IMAP,
				TargetProtocol = ProtocolType.HTTP, // IMAP → HTTP conversion
				BufferSize = 8192,
				ConversionTimeoutSeconds = 30,
				SessionManagement = new SessionManagementConfig
				{
					Enabled = true,
					SessionTimeoutSeconds = 300, // 5 minutes
					MaxConcurrentSessions = 1000,
					StorageType = SessionStorageType.InMemory
				},
				TlsConfig = enableTls
					? new TlsConversionConfig
					{
						EnableTlsTermination = true,
						MinimumTlsVersion = TlsVersion.TLS_1_2,
						MaximumTlsVersion = TlsVersion.TLS_1_3
					}
					: new TlsConversionConfig()
			},
			// Mail-specific conversion settings
			MailServerConversion = new MailServerConversionConfig
			{
				Imap = new ImapToHttpConfig
				{
					BaseUrl = "/api/protocol/imap",
					CommandMapping = new Dictionary<string, string>
					{
						{ "LOGIN", "authenticate" },
						{ "SELECT", "select" },
						{ "EXAMINE", "examine" },
						{ "CREATE", "create" },
						{ "DELETE", "delete" },
						{ "RENAME", "rename" },
						{ "SUBSCRIBE", "subscribe" },
						{ "UNSUBSCRIBE", "unsubscribe" },
						{ "LIST", "list" },
						{ "LSUB", "lsub" },
						{ "STATUS", "status" },
						{ "APPEND", "append" },
						{ "CHECK", "check" },
						{ "CLOSE", "close" },
						{ "EXPUNGE", "expunge" },
						{ "SEARCH", "search" },
						{ "FETCH", "fetch" },
						{ "STORE", "store" },
						{ "COPY", "copy" },
						{ "UID", "uid" },
						{ "CAPABILITY", "capability" },
						{ "NOOP", "noop" },
						{ "LOGOUT", "logout" }
					},
					ResponseStatusMapping = new Dictionary<string, string>
					{
						{ "OK", "OK" },
						{ "NO", "NO" },
						{ "BAD", "BAD" },
						{ "BYE", "BYE" },
						{ "PREAUTH", "PREAUTH" }
					},
					EnableTagTracking = true,
					MaxTagLength = 32
				}
			},
			// TLS configuration for HTTPS backend communication
			TlsConfig = enableTls ? new ProxyTlsConfig
			{
				EnableTlsTermination = true,
				MinimumTlsVersion = TlsVersion.TLS_1_2,
				EnableHttp2 = false,
				ForceHttpsRedirect = false
			} : null
		};

		// When enableTls is false, TlsConfig is null while the conversion TlsConfig is a
		// default-constructed object. Code reading these values must not assume both are
		// populated.
		return config;
	}

	/// <summary>
	/// Create POP3 proxy configuration with TLS support
	/// </summary>
	public static ProxyConfiguration CreatePop3Proxy(
		string domain,
		int listenPort,
		string backendHost,
		int backendPort,
		bool enableTls = false)
	{
		// ResponseCodeMapping maps an HTTP status to a POP3 reply line, not to a number. 200 gives
		// +OK, and 401 and 500 give -ERR with added text. Only four codes are listed, so 403, 404
		// and 503 have no entry.
		var config = new ProxyConfiguration
		{
			Name = $"POP3 Proxy - {domain}:{listenPort}",
			Domain = domain,
			Type = ProxyType.TCP_RAW,
			ListenPort = listenPort,
			Status = TorroZo.EntityStatus.Active,
			Priority = 100,
			LoadBalancingStrategy = LoadBalancingStrategy.RoundRobin,
			Backends = new List<ProxyBackend>
			{
				new()
				{
					// This is a single backend built from the caller's host and port, with the
					// same weight and timeouts as the other two factories.
					Name = "POP3 Backend",
					Host = backendHost,
					Port = backendPort,
					Enabled = true,
					Weight = 100,
					MaxConnections = 1000,
					ConnectionTimeoutSeconds = 30,
					ReadTimeoutSeconds = 60
				}
			},
			ProtocolConversion = new ProtocolConversionConfig
			{
				Enabled = true,
				SourceProtocol = enableTls ? ProtocolType.POP3_SSL : ProtocolType.POP3,
				TargetProtocol = ProtocolType.HTTP, // POP3 → HTTP conversion
				BufferSize = 8192,
				ConversionTimeoutSeconds = 30,
				SessionManagement = new SessionManagementConfig
				{
					Enabled = true,
					SessionTimeoutSeconds = 300, // 5 minutes
					MaxConcurrentSessions = 1000,
					StorageType = SessionStorageType.InMemory
				},
				TlsConfig = enableTls
					? new TlsConversionConfig
					{
						EnableTlsTermination = true,
						MinimumTlsVersion = TlsVersion.TLS_1_2,
						MaximumTlsVersion = TlsVersion.TLS_1_3
					}
					: new TlsConversionConfig()
			},
			// Mail-specific conversion settings
			MailServerConversion = new MailServerConversionConfig
			{
				Pop3 = new Pop3ToHttpConfig
				{
					BaseUrl = "/api/protocol/pop3",
					CommandMapping = new Dictionary<string, string>
					{
						{ "USER", "user" },
						{ "PASS", "pass" },
						{ "APOP", "apop" },
						{ "STAT", "stat" },
						{ "LIST", "list" },
						{ "RETR", "retr" },
						{ "DELE", "dele" },
						{ "NOOP", "noop" },
						{ "RSET", "rset" },
						{ "QUIT", "quit" },
						{ "TOP", "top" },
						{ "UIDL", "uidl" },
						{ "CAPA", "capa" }
					},
					ResponseCodeMapping = new Dictionary<int, string>
					{
						{ 200, "+OK" },
						{ 400, "-ERR" },
						{ 401, "-ERR Authentication failed" },
						{ 500, "-ERR Server error" }
					}
				}
			},
			// TLS configuration for HTTPS backend communication
			TlsConfig = enableTls ? new ProxyTlsConfig
			{
				EnableTlsTermination = true,
				MinimumTlsVersion = TlsVersion.TLS_1_2,
				EnableHttp2 = false,
				ForceHttpsRedirect = false
			} : null
		};

		// Every call builds new backend, session and mapping objects, so changing one returned
		// configuration does not affect another.
		return config;
	}

	/// <summary>
	/// Create all standard mail server proxies (SMTP, IMAP, POP3)
	/// </summary>
	public static List<ProxyConfiguration> CreateStandardMailServerProxies(
		string domain,
		string backendHost,
		int backendPort)
	{
		// The seven configurations are returned in the order shown. All of them use the same
		// domain, backendHost and backendPort, so every listen port forwards to one backend
		// endpoint. Only 465, 993 and 995 pass enableTls. Ports 25, 587, 143 and 110 get the plain
		// source protocols and a null top-level TlsConfig.
		return new List<ProxyConfiguration>
		{
			// SMTP (Port 25)
			CreateSmtpProxy(domain, 25, backendHost, backendPort),

			// SMTP Submission (Port 587)
			CreateSmtpProxy(domain, 587, backendHost, backendPort),

			// SMTPS (Port 465)
			CreateSmtpProxy(domain, 465, backendHost, backendPort, enableTls: true),

			// IMAP (Port 143)
			CreateImapProxy(domain, 143, backendHost, backendPort),

			// IMAPS (Port 993)
			CreateImapProxy(domain, 993, backendHost, backendPort, enableTls: true),

			// POP3 (Port 110)
			CreatePop3Proxy(domain, 110, backendHost, backendPort),

			// POP3S (Port 995)
			CreatePop3Proxy(domain, 995, backendHost, backendPort, enableTls: true)
		};
	}
}
