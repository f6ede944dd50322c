/*
 * Declares, within the platform's own namespaces, attribute classes named like the framework's
 * nullable-analysis, interop and async-enumeration attributes, so code in this program can apply
 * them by those names. Each class only stores its constructor arguments in read-only or settable
 * properties, or has no members at all. The AttributeUsage on each limits where it may be applied
 * and whether it may repeat.
 */
namespace System.Diagnostics.CodeAnalysis
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false)]
	sealed class AllowNullAttribute : Attribute
	{
		public AllowNullAttribute() { }
	}

	[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
	sealed class NotNullWhenAttribute : Attribute
	{
		/// <summary>
		/// ReturnValue is the method result for which the annotated parameter is known not to be
		/// null.
		/// </summary>
		public NotNullWhenAttribute(bool returnValue) => ReturnValue = returnValue;
		public bool ReturnValue { get; }
	}

	[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
	sealed class MaybeNullWhenAttribute : Attribute
	{
		public MaybeNullWhenAttribute(bool returnValue) => ReturnValue = returnValue;
		public bool ReturnValue { get; }
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = true, Inherited = false)]
	sealed class NotNullIfNotNullAttribute : Attribute
	{
		/// <summary>
		/// ParameterName names the parameter whose non-null value implies a non-null result.
		/// </summary>
		public NotNullIfNotNullAttribute(string parameterName) => ParameterName = parameterName;

		public string ParameterName { get; }
	}
	[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
	internal sealed class DoesNotReturnIfAttribute : Attribute
	{
		public DoesNotReturnIfAttribute(bool parameterValue) => ParameterValue = parameterValue;
		public bool ParameterValue { get; }
	}
}

namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
    internal sealed class MemberNotNullAttribute : Attribute
    {
        public MemberNotNullAttribute(string member)
        {
            // Wraps the single name in a one-element array so that Members has the same shape for
            // either constructor.
            Members = [member];
        }

        public MemberNotNullAttribute(params string[] members)
        {
            Members = members;
        }

        public string[] Members { get; }
    }
}

namespace System.Runtime.InteropServices
{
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

		public StringMarshalling StringMarshalling
        {
            get; set;
        }

		public Type? StringMarshallingCustomType { get; set; }

        public bool SetLastError
        {
            get; set;
        }
    }
	internal enum StringMarshalling
	{
		Custom,
		Utf8,
		Utf16
	}
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declared with a semicolon body, so it has no members; AttributeUsage allows it only on
    /// parameters.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
	public sealed class EnumeratorCancellationAttribute : Attribute;
}
