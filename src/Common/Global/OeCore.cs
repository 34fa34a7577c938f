namespace TorroZo.Common.Global;

/// <summary>The platform core object that services are handed; nothing of it is used here but its presence.</summary>
public class OeCore
{
}
