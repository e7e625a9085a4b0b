// 本文件是本项目对 MvkDotNet64 库的替代实现（原库无法获得）：src/ 只以 using static 引用 MvkHrApi，不调用其成员。
namespace MvkDotNet64 { internal static class NamespaceMarker { } }

namespace MvkDotNet64.MvkUnion
{
    public static class MvkHrApi { }
}
