[assembly: global::Android.Runtime.ResourceDesignerAttribute("SolviRen.Resource", IsApplication=true)]

namespace SolviRen
{
	
	
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Maui.Resizetizer", "1.0.0.0")]
	public partial class Resource : global::_Microsoft.Android.Resource.Designer.Resource
	{
	}
}
