using System.Security.Claims;
using TorroZo.Common.Kortex;
using TorroZo.Common.Kortex.Security;

namespace TorroZo.Services.Kortex.Authentication;

/// <summary>
/// Represents the result of an authentication attempt
/// </summary>
public class AuthenticationResult
{
    /// <summary>
    /// Whether authentication was successful
    /// </summary>
    public bool IsSuccess { get; private set; }
    
    /// <summary>
    /// Error message if authentication failed
    /// </summary>
    public string? ErrorMessage { get; private set; }
    
    /// <summary>
    /// Authentication context containing user details and scopes
    /// </summary>
    public AuthenticationContext? Context { get; private set; }
    
    /// <summary>
    /// The only way in is Success or Failed, so a success always carries a context and a failure
    /// always carries a message, never both.
    /// </summary>
    private AuthenticationResult() { }
    
    /// <summary>
    /// The context is stored as given; a null argument yields a success with no context.
    /// </summary>
    public static AuthenticationResult Success(AuthenticationContext context)
    {
        return new AuthenticationResult
        {
            IsSuccess = true,
            Context = context
        };
    }
    
    /// <summary>
    /// Context stays null on failure, so callers must check IsSuccess before reading it.
    /// </summary>
    public static AuthenticationResult Failed(string errorMessage)
    {
        return new AuthenticationResult
        {
            IsSuccess = false,
            ErrorMessage = errorMessage
        };
    }
}
/// <summary>
/// Holds whichever of API key, JWT or session produced the identity; the properties that do not
/// apply to that path stay null.
/// </summary>
public class AuthenticationContext
{
    /// <summary>
    /// How the user/client was authenticated (JWT or API Key)
    /// </summary>
    public AuthenticationType AuthenticationType { get; set; }
    
    /// <summary>
    /// The API key used for authentication (if API key auth)
    /// </summary>
    public ApiKey? ApiKey { get; set; }
    
    /// <summary>
    /// The JWT token used for authentication (if JWT auth)
    /// </summary>
    public JwtToken? JwtToken { get; set; }
    
    /// <summary>
    /// The user session (if user authentication)
    /// </summary>
    public UserSession? Session { get; set; }
    
    /// <summary>
    /// The user ID (for user-based authentication)
    /// </summary>
    public DbObjectId? UserId { get; set; }
    
    /// <summary>
    /// The account ID (for client-based authentication)  
    /// </summary>
    public DbObjectId AccountId { get; set; }
    
    /// <summary>
    /// List of scopes/permissions for this authentication
    /// </summary>
    public List<string> Scopes { get; set; } = new();
    
    /// <summary>
    /// Claims extracted from the authentication (for JWT)
    /// </summary>
    public List<Claim>? Claims { get; set; }
    
    /// <summary>
    /// The IP address of the client making the request
    /// </summary>
    public string? IpAddress { get; set; }
}
