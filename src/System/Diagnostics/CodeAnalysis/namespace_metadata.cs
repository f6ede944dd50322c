namespace System.Diagnostics.CodeAnalysis
{
	/// <summary>
	/// Attribute types declared in System namespaces inside this assembly. They only store their
	/// constructor arguments and have no behavior of their own.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false)]
	sealed class NullableMemberAttribute : Attribute
	{
		public NullableMemberAttribute() { }
	}

	[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
	sealed class ReturnValueTrueAttribute : Attribute
	{
		/// <summary>
		/// Holds the bool passed at the use site.
		/// </summary>
		public ReturnValueTrueAttribute(bool returnValue) => ReturnValue = returnValue;
		public bool ReturnValue { get; }
	}

	[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
	sealed class ReturnValueFalseAttribute : Attribute
	{
		public ReturnValueFalseAttribute(bool returnValue) => ReturnValue = returnValue;
		public bool ReturnValue { get; }
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = true, Inherited = false)]
	sealed class ParameterNameAttribute : Attribute
	{
		/// <summary>
		/// AllowMultiple lets several names be attached to one target.
		/// </summary>
		public ParameterNameAttribute(string parameterName) => ParameterName = parameterName;

		public string ParameterName { get; }
	}
	[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
	internal sealed class ParameterValueAttribute : Attribute
	{
		public ParameterValueAttribute(bool parameterValue) => ParameterValue = parameterValue;
		public bool ParameterValue { get; }
	}
}

namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
    internal sealed class MemberNamesAttribute : Attribute
    {
        public MemberNamesAttribute(string member)
        {
            // A single string binds to this overload instead of the params one. Both leave Members
            // as an array.
            Members = [member];
        }

        public MemberNamesAttribute(params string[] members)
        {
            Members = members;
        }

        public string[] Members { get; }
    }
}

namespace System.Runtime.InteropServices
{
	/// <summary>
	/// Declared here because .NET Framework 4.8.1 does not ship this type. It only stores what is
	/// set at the use site.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
	internal sealed class LibraryImportAttribute : Attribute
    {
        public LibraryImportAttribute(string libraryName)
        {
            LibraryName = libraryName;
        }

        public string LibraryName { get; }

		public string? EntryPoint
        {
            get; set;
        }

		public StringMarshallingMode StringMarshalling
        {
            get; set;
        }

		public Type? StringMarshallingCustomType { get; set; }

        public bool SetLastError
        {
            get; set;
        }
    }
	internal enum StringMarshallingMode
	{
		Custom,
		Utf8,
		Utf16
	}
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler looks this attribute up by its full name, which lets async iterators on .NET
    /// Framework mark a cancellation token parameter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
	public sealed class EnumeratorCancellationAttribute : Attribute;
}
