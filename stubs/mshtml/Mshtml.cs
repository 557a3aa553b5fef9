/*
 * Stand-in for the mshtml interop interfaces (not served by any registry): the few MSHTML document
 * interfaces this program reads, declared as IDispatch COM interfaces with the public interface
 * IDs and DISPIDs of the Windows SDK (mshtml.idl, mshtmdid.h), so that the browser's document (a
 * COM object) can be cast to them. Only the members called.
 */
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.CustomMarshalers;

namespace mshtml
{
    [ComImport, Guid("332C4425-26CB-11D0-B483-00C04FD90119"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDocument2
    {
        /// <summary>Every element of the document.</summary>
        [DispId(1003)]
        IHTMLElementCollection all { get; }
    }

    [ComImport, Guid("3050F21F-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLElementCollection : IEnumerable
    {
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(EnumeratorToEnumVariantMarshaler))]
        new IEnumerator GetEnumerator();
    }

    [ComImport, Guid("3050F1FF-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLElement
    {
        [DispId(-2147417085)]
        string innerText { get; }
    }

    [ComImport, Guid("3050F21E-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLTable
    {
        [DispId(1016)]
        IHTMLElementCollection rows { get; }
    }

    [ComImport, Guid("3050F23C-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLTableRow
    {
        [DispId(1002)]
        IHTMLElementCollection cells { get; }
    }

    [ComImport, Guid("3050F23D-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLTableCell
    {
        [DispId(2001)]
        int rowSpan { get; }

        [DispId(2002)]
        int colSpan { get; }
    }
}
