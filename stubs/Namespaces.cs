// Stand-in for namespaces that the library's files import and use nothing from: the phone's
// Silverlight (System.Windows.Controls, System.Windows.Ink, System.Windows.Media.Animation) and
// the maker's logging libraries (BRARIBEX.Log, BRARIBEX.Debug.Log). Empty declarations let the
// using directives compile.

namespace System.Windows.Controls
{
}

namespace System.Windows.Ink
{
}

namespace System.Windows.Media.Animation
{
}

namespace BRARIBEX.Log
{
}

namespace BRARIBEX.Debug.Log
{
}
