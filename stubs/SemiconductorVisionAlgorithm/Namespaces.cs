// 本文件是本项目对 SemiconductorVisionAlgorithm 库的替代实现（原库无法获得）：src/ 只 using 这些命名空间，不用其中的类型。
namespace SemiconductorVisionAlgorithm { internal static class NamespaceMarker { } }
namespace SemiconductorVisionAlgorithm.CalibMoudels { internal static class NamespaceMarker { } }
namespace SemiconductorVisionAlgorithm.ConstCollect { internal static class NamespaceMarker { } }
namespace SemiconductorVisionAlgorithm.FlyFilm { internal static class NamespaceMarker { } }
namespace SemiconductorVisionAlgorithm.HOpenCV { internal static class NamespaceMarker { } }
namespace SemiconductorVisionAlgorithm.HRTools { internal static class NamespaceMarker { } }
namespace SemiconductorVisionAlgorithm.HTools { internal static class NamespaceMarker { } }
namespace SemiconductorVisionAlgorithm.IMAL2LAB { internal static class NamespaceMarker { } }
namespace SemiconductorVisionAlgorithm.Locator { internal static class NamespaceMarker { } }
namespace SemiconductorVisionAlgorithm.Recipe { internal static class NamespaceMarker { } }
namespace SemiconductorVisionAlgorithm.SemiAlignment { internal static class NamespaceMarker { } }
namespace SemiconductorVisionAlgorithm.SemiEdgeFind { internal static class NamespaceMarker { } }
namespace SemiconductorVisionAlgorithm.SemiedgeFind { internal static class NamespaceMarker { } }
namespace SemiconductorVisionAlgorithm.SemiFindCircle { internal static class NamespaceMarker { } }
namespace SemiconductorVisionAlgorithm.SemiFlyFilm { internal static class NamespaceMarker { } }
namespace SemiconductorVisionAlgorithm.SemiFrameChips { internal static class NamespaceMarker { } }
namespace SemiconductorVisionAlgorithm.SemiRoi { internal static class NamespaceMarker { } }
namespace SemiconductorVisionAlgorithm.SemiWaferGlass { internal static class NamespaceMarker { } }

namespace SemiconductorVisionAlgorithm.SemiDebug
{
    /// <summary>src/ 只以 using static 引用，不调用其成员</summary>
    public static class ErrorLog { }
}
