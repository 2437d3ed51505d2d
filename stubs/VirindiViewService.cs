// Stand-in for the Virindi View Service namespaces, which PluginCore only names in using directives.
namespace VirindiViewService {
  internal class ViewService { }
}

namespace VirindiViewService.Controls {
  internal class ViewControls { }
}
