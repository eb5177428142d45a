// Stand-in for the engine's collection types: only what the game's scripts name.
using System.Collections.Generic;

namespace Godot.Collections;

public class Array : List<Variant> { }
