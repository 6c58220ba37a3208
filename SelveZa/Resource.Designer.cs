#pragma warning disable 1591

namespace SelveZa {
	
	
	/// <summary>
	///  Fake Resource class.
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Android.Resource.Designer", "17.0.0.5")]
	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	public partial class Resource : global::_Microsoft.Android.Resource.Designer.Resource {
	}
}
