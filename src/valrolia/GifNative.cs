/*
 * Declares cdecl entry points in the native gifwrapper library; the pointer returned by Gif_Create
 * is passed as the handle to Gif_WriteFrame and Gif_Close.
 */
using System;
using System.Runtime.InteropServices;

namespace valrolia;

public static class GifNative
{
    private const string LibraryName = "gifwrapper";
    
    /// <summary>
    /// The filename is marshalled as an ANSI string, and dither as a one-byte bool.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr Gif_Create(
        [MarshalAs(UnmanagedType.LPStr)] string filename, 
        int width, int height, int delay, 
        int bitDepth, 
        [MarshalAs(UnmanagedType.I1)] bool dither);

    /// <summary>
    /// The result is read back as a one-byte bool.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool Gif_WriteFrame(
        IntPtr handle, 
        byte[] imageData, 
        int width, int height, 
        int delay, 
        int bitDepth, 
        [MarshalAs(UnmanagedType.I1)] bool dither);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Gif_Close(IntPtr handle);
}
