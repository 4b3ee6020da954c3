// Stand-in for how the game dresses a player: Start gives the skin, SetSkin picks Lamb or Goat.
using UnityEngine;

public partial class PlayerFarming
{
    private void Start()
    {
        SetSkin();
        StartComplete = true;
    }

    public void SetSkin()
    {
        if (Spine != null && Spine.skeleton != null)
            Spine.skeleton.SetSkin(isLamb ? "Lamb" : "Goat");
    }
}
