/*
 * Records what a database probe found: name, server version, tables each mapped to a string list,
 * a signature and a recognition flag.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace EvveVik.Application.DTOs;

/// <summary>
/// 一次连接报到的结果。
/// 这里原样保存探到的表名。
/// </summary>
public sealed record DatabaseCapability(
    string DatabaseName,
    string ServerVersion,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Tables,
    string ProductTableSignature,
    bool IsRecognized)
{
    /// <summary>
    /// Copies the keys into a new list on every access, so each call allocates a fresh read-only
    /// snapshot.
    /// </summary>
    public IReadOnlyCollection<string> TableNames => new ReadOnlyCollection<string>(Tables.Keys.ToList());
}
