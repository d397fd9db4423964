using System.Runtime.InteropServices;

/// <summary>
/// Opaque native block whose size is fixed at 208 bytes; the single field only sets alignment.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 208)]
internal struct CD_CCodeMeter
{
	private long data;
}

/// <summary>
/// Opaque native block sized at 64 bytes; code here never reads its contents.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 64)]
internal struct CD_CThread
{
	private long data;
}
