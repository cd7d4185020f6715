/*
 * Dual COM interface with a fixed GUID that lists the version query and the three signing calls as
 * COM clients see them; clAPDF implements it.
 */
using System;
using System.Runtime.InteropServices;

namespace belriLia
{
    [Guid("FC604E08-3000-471D-8CCA-A500AF0840A0")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface inAPDF
    {
        string Versao();
        string Assinar(string ArqPDForig, string ArqPDFdest, string ArqPFX, string SenhaPFX, string Sistema, string ImgBase64);
        string AssinarL(string ArqPDForig, string ArqPDFdest, string ArqPFX, string SenhaPFX, string Sistema, string Nomes);
        string Assina(string ArqPDForig, string ArqPDFdest, string ArqPFX, string SenhaPFX, string Sistema);
    }
}
