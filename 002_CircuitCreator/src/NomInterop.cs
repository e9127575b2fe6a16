/*
 * Plain serializable classes: a list object wrapping an array of items whose three fields are all
 * strings.
 */
using System;

namespace CircuitCreator
{
    /// <summary>Résultats d'une recherche de lieu.</summary>
    [Serializable] public class NomList { public NomItem[] items; }
    [Serializable] public class NomItem { public string display_name; public string lat; public string lon; }
}
