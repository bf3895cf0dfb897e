// Stand-in for TextMesh Pro: the plugin only imports the type name.
namespace TMPro { public class TextMeshProUGUI {} }
