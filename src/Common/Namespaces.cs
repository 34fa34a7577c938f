// Namespaces that files import but in which nothing is defined.
namespace TorroZo.Restme.Utils { }
namespace TorroZo.Common.Kortex { }
namespace TorroZo.Services.Kortex.Models { }
namespace TorroZo.Services.Kortex.Edge { }
namespace TorroZo.Services.Kortex.Analytics { }
namespace TorroZo.Services.Kortex.Services.Shared { }
namespace Certes.Acme.Resource { }
namespace TorroZo.Services.Kortex.Network { }
namespace TorroZo.Common.Kortex.Authentication { }
namespace TorroZo.Services.Kortex.Infrastructure { }
namespace TorroZo.Services.Kortex.Logging { }
