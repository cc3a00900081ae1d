using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace BK3UpsEditor;

public sealed class SongRow
{
    public int Number { get; set; }
    public SongEntry Song { get; set; } = new();
}
