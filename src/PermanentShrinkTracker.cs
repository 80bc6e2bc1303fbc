/*
 * Shrinks an object's scale smoothly toward the smallest ratio it has been given, measured against
 * the scale it had on the first call.
 */
using UnityEngine;

namespace GambleCartPack
{
    public class PermanentShrinkTracker : MonoBehaviour
    {
        private float _currentRatio = 1f;
        private float _targetRatio = 1f;
        private Vector3 _baseScale;
        private bool _initialized;

        internal void ApplyTargetRatio(float ratio)
        {
            if (!_initialized)
            {
                _baseScale = transform.localScale;
                _currentRatio = 1f;
                _targetRatio = 1f;
                _initialized = true;
            }

            // The target only ever decreases, so per-frame calls from a cart never grow an item
            // back, even after it leaves the cart.
            if (ratio < _targetRatio)
            {
                _targetRatio = ratio;
            }
        }

        private void Update()
        {
            if (!_initialized)
            {
                return;
            }

            if (Mathf.Abs(_currentRatio - _targetRatio) > 0.001f)
            {
                // Speed is in ratio units per second with a floor of 0.05; at 0.5, going from 1 to
                // 0.4 takes 1.2 s.
                float speed = Mathf.Max(0.05f, Plugin.ShrinkSpeed.Value);
                _currentRatio = Mathf.MoveTowards(_currentRatio, _targetRatio, speed * Time.deltaTime);
                transform.localScale = _baseScale * _currentRatio;
            }
        }
    }
}
