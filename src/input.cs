/*
 * Declares the capture-device calls as an interface and a buffer header whose sequential fields
 * match the Windows WAVEHDR structure, for passing to native wave input.
 */
using System;
using System.Runtime.InteropServices;

interface IWaveInput {
    void Open(IntPtr signal);
    void Prepare(IntPtr header);
    void Add(IntPtr header);
    void Start();
    void Reset();
    void Unprepare(IntPtr header);
    void Close();
}
[StructLayout(LayoutKind.Sequential)]
struct InputHeader { public IntPtr data; public uint length; public uint recorded; public IntPtr user; public uint flags; public uint loops; public IntPtr next; public IntPtr reserved; }
