// Namespaces that files import but in which nothing is defined.
namespace TorroZo.Restme.Utils { }
