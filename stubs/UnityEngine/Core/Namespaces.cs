// SKELETON: keeps the namespaces that src/ imports in existence until their helpers fill them; delete at the end.
namespace UnityEngine.UI { internal class NamespacePlaceholder { } }
namespace UnityEngine.Networking { internal class NamespacePlaceholder { } }
namespace UnityEngine.InputSystem { internal class NamespacePlaceholder { } }
namespace UnityEngine.InputSystem.UI { internal class NamespacePlaceholder { } }
namespace UnityEngine.InputSystem.Controls { internal class NamespacePlaceholder { } }
namespace UnityEngine.SceneManagement { internal class NamespacePlaceholder { } }
namespace UnityEngine.Rendering { internal class NamespacePlaceholder { } }
namespace UnityEngine.Rendering.Universal { internal class NamespacePlaceholder { } }
namespace UnityEngine.EventSystems { internal class NamespacePlaceholder { } }
namespace UnityEngine.Profiling { internal class NamespacePlaceholder { } }
namespace UnityEngine.Events { internal class NamespacePlaceholder { } }
namespace TMPro { internal class NamespacePlaceholder { } }
