// Namespaces that the first commit's files import but in which nothing is defined.
namespace TorroZo.Common.Kortex { }
namespace TorroZo.Services.Kortex.Models { }
namespace TorroZo.Services.Kortex.Edge { }
