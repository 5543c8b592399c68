// Stand-in for the Vortice.WinUI package, which the registry does not serve: only the one
// interface that Nv12PreviewRenderer calls, WinUI 3's ISwapChainPanelNative.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DXGI;

namespace Vortice.WinUI;

/// <summary>
/// WinUI 3's ISwapChainPanelNative (Microsoft.UI.Xaml.Media.Dxinterop.h). The UWP interface of
/// the same name in Vortice.DXGI has another IID and does not bind to a WinUI SwapChainPanel.
/// </summary>
[Guid("63aad0b8-7c24-40ff-85a8-640d944cc325")]
public unsafe class ISwapChainPanelNative : ComObject
{
    public ISwapChainPanelNative(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>Hands the panel a swap chain, or detaches it with null.</summary>
    public void SetSwapChain(IDXGISwapChain? swapChain)
    {
        // Slot 3 follows IUnknown's three methods.
        var hr = ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)this[3])(NativePointer, swapChain?.NativePointer ?? IntPtr.Zero);
        new Result(hr).CheckError();
    }
}
