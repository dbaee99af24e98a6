/*
 * Declares the COM interface for a collection of Office document properties, so managed code can
 * index, add and enumerate them through interop.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
	[Guid("2DF8D04D-5BFA-101B-BDE5-00AA0044DE52")]
	[TypeIdentifier]
	[ComImport]
	public interface DocumentProperties : IEnumerable
	{
		/// <summary>
		/// DispId 0 makes the indexer the default member; the Index argument is passed as a
		/// VARIANT.
		/// </summary>
		[DispId(0)]
		DocumentProperty this[[In][MarshalAs(UnmanagedType.Struct)] object Index]
		{
			// LCIDConversion inserts a locale ID as the unmanaged argument at the given position.
			[LCIDConversion(1)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
        [LCIDConversion(5)]
        [MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		DocumentProperty Add([In][MarshalAs(UnmanagedType.BStr)] string Name, [In] bool LinkToContent, [In][MarshalAs(UnmanagedType.Struct)][Optional] object Type, [In][MarshalAs(UnmanagedType.Struct)][Optional] object Value, [In][MarshalAs(UnmanagedType.Struct)][Optional] object LinkSource);
        /// <summary>
        /// The custom marshaler turns the COM enumerator into an IEnumerator, so foreach works.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		IEnumerator GetEnumerator();
	}
}
