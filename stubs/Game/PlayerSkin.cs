// Stand-in for how the game dresses a player and lets it bleat: Start gives the skin, SetSkin puts on
// the Lamb's or the Goat's, a bleat plays the Lamb's or the Goat's sound.
using System.Collections;
using Spine;
using UnityEngine;

public partial class PlayerFarming
{
    // The sound event the player's last bleat played.
    public string LastBleatSound;

    private void Start()
    {
        SetSkin();
        StartComplete = true;
    }

    public Skin SetSkin(bool BlackAndWhite = false)
    {
        if (Spine == null || Spine.skeleton == null) return null;
        string name = isLamb ? "Lamb" : "Goat";
        var skin = new Skin(name);
        Skin look = Spine.skeleton.Data?.FindSkin(name);
        if (look != null) skin.AddSkin(look);
        Spine.skeleton.SetSkin(skin);
        return skin;
    }

    public void Bleat() => StartCoroutine(BleatRoutine());

    private IEnumerator BleatRoutine()
    {
        Spine.AnimationState.SetAnimation(1, "bleat", false);
        LastBleatSound = isLamb && !IsGoat ? "event:/player/lamb_bleat" : "event:/player/goat_bleat";
        yield return new WaitForSeconds(0.5f);
    }
}
