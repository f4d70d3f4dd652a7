/*
 * Serializable record of a Keys value, alt/ctrl/shift flags and two integer ids.
 */
using Microsoft.Xna.Framework.Input;
using System;

namespace JALVOTRO.Utility;

[Serializable]
public struct KeyData
{
    public int array_id;
    public Keys key;
    public int id;
    public bool alt, ctrl, shift;
}
