// Stand-in for Unity's post-processing stack: volumes, profiles and their effect settings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering.PostProcessing;

public class PostProcessEffectSettings : ScriptableObject { }

[Serializable]
public class ColorParameter
{
    public Color value;
}

public sealed class PostProcessProfile : ScriptableObject
{
    public List<PostProcessEffectSettings> settings = new();

    public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
    {
        outSetting = settings.OfType<T>().FirstOrDefault();
        return outSetting;
    }
}

public sealed class PostProcessVolume : MonoBehaviour
{
    public PostProcessProfile sharedProfile;
    [NonSerialized] PostProcessProfile own;

    /// <summary>The volume's own copy of the shared profile, made on the first read.</summary>
    public PostProcessProfile profile
    {
        get
        {
            if (!own && sharedProfile)
            {
                own = Instantiate(sharedProfile);
                own.settings = own.settings.Select(Instantiate).ToList();
            }
            return own;
        }
    }
}
