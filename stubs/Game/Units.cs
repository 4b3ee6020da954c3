// Stand-in for the game's units: a unit finds the Health beside it when it wakes, as the game's does.
using UnityEngine;

public partial class UnitObject
{
    private void Awake()
    {
        if (health == null) health = GetComponent<Health>();
    }
}
