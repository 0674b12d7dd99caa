/*
 * Byte-backed mode with values from 1, so zero names none.
 */
namespace Licensing;

internal enum Mode : byte { Primary = 1, Secondary = 2 }
