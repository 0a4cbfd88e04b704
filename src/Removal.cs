/*
 * Holds the state of one removal as public fields: a target, a deleted count, a busy value, six
 * lists of paths, and a set of touched paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;

namespace CalteRen {
internal sealed class Removal {
    public string Target;
    public int Deleted;
    public string Busy;
    public readonly List<string> Trees = new List<string>();
    public readonly List<string> Files = new List<string>();
    public readonly List<string> Last = new List<string>();
    public readonly List<string> Check = new List<string>();
    public readonly List<string> Kept = new List<string>();
    public readonly List<string> Failed = new List<string>();
    /// <summary>
    /// Paths are compared without regard to case, so two spellings of the same path that differ
    /// only in case count once.
    /// </summary>
    public readonly HashSet<string> Touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}

}
