/*
 * Once Init is called, dims an HDRP light every frame and then removes its GameObject.
 */
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace HotPotato;

// Fades a light's strength as a squared ease-out, then destroys its GameObject.
internal class FadeLight : MonoBehaviour
{
    private HDAdditionalLightData _hd;
    private float _lumen, _len, _t;

    internal void Init(HDAdditionalLightData hd, float lumen, float seconds)
    {
        _hd = hd;
        _lumen = lumen;
        // The floor of 0.05 s keeps the division in Update finite.
        _len = Mathf.Max(0.05f, seconds);
    }

    private void Update()
    {
        _t += Time.deltaTime;
        var k = 1f - _t / _len;
        if (k <= 0f) { Destroy(gameObject); return; }
        // With k squared, halfway through the fade gives a quarter of the lumens.
        _hd.SetIntensity(_lumen * k * k, LightUnit.Lumen);
    }
}
