/*
 * Declares four tyre kinds, Soft, Medium, Hard and Wet; Soft is default.
 */
using UnityEngine;

namespace FentaTra
{
    public enum TyreKind { Soft, Medium, Hard, Wet }
}
