using System;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime : Control
{
    /// <summary>
    /// Queues a sprite effect drawn by DrawVfx. Fast-forward simulation draws nothing, so it keeps
    /// none. At the performance cap (MaxActiveVfx, lower under enemy pressure and in combat clarity
    /// mode) the oldest effect makes room, as the clarity trim keeps the newest.
    /// </summary>
    private void AddVfx(string spriteKey, Vector2 position, float radius, double duration)
    {
        if (_simulationFastForward || string.IsNullOrEmpty(spriteKey) || duration <= 0 || radius <= 0f)
            return;
        int cap = PerformanceVfxCap();
        if (_vfx.Count >= cap)
        {
            _vfx.RemoveRange(0, _vfx.Count - cap + 1);
        }
        _vfx.Add(new VfxState(spriteKey, position, radius, duration, duration));
    }

    private void UpdateVfx(double delta)
    {
        for (int i = _vfx.Count - 1; i >= 0; i--)
        {
            _vfx[i].Remaining -= delta;
            if (_vfx[i].Remaining <= 0)
                _vfx.RemoveAt(i);
        }
    }

    /// <summary>
    /// Shows the damage a hit dealt above the enemy, coloured by its damage type. Ticks of the
    /// enemy's own burn or bleed show as that status. In combat clarity mode a non-critical number
    /// is dropped while a fresh one of the same kind still floats at the same spot. At the
    /// performance cap the oldest number makes room.
    /// </summary>
    private void AddDamageNumber(EnemyState enemy, float amount, string source, FortDamageType type, bool critical)
    {
        if (!_showDamageNumbers || _simulationFastForward || amount <= 0f)
            return;
        DamageNumberKind kind =
            type == FortDamageType.Fire && enemy.BurnSeconds > 0 && source == enemy.BurnSource ? DamageNumberKind.Burn
            : type == FortDamageType.Bleed && enemy.BleedSeconds > 0 && source == enemy.BleedSource ? DamageNumberKind.Bleed
            : DamageNumberKind.Direct;
        Vector2 position = enemy.Position - new Vector2(0f, enemy.Radius + 10f);
        if (_combatClarityMode && !critical)
        {
            foreach (var number in _damageNumbers)
            {
                if (!number.IsCritical && number.Kind == kind && number.Remaining > number.Duration * 0.5 && number.Position.DistanceSquaredTo(position) <= 28f * 28f)
                    return;
            }
        }

        int cap = PerformanceDamageNumberCap();
        if (_damageNumbers.Count >= cap)
        {
            _damageNumbers.RemoveRange(0, _damageNumbers.Count - cap + 1);
        }
        // A small sideways spread from the list size keeps stacked numbers readable without
        // touching the gameplay random stream.
        float spread = (_damageNumbers.Count * 7 % 25) - 12f;
        string text = amount < 10f ? amount.ToString(amount < 1f ? "0.0" : "0") : FormatCompactNumber(amount);
        _damageNumbers.Add(new DamageNumberState(
            critical ? text + "!" : text,
            position + new Vector2(spread, 0f),
            new Vector2(0f, critical ? -46f : -30f),
            DamageNumberColor(type),
            kind,
            critical ? 1.05 : 0.75,
            critical));
    }

    private void UpdateDamageNumbers(double delta)
    {
        for (int i = _damageNumbers.Count - 1; i >= 0; i--)
        {
            var number = _damageNumbers[i];
            number.Remaining -= delta;
            if (number.Remaining <= 0)
            {
                _damageNumbers.RemoveAt(i);
                continue;
            }
            number.Position += number.Velocity * (float)delta;
        }
    }

    /// <summary>
    /// The colour of a damage type in numbers and damage texts; the elements match their status
    /// icons, and physical delivery reads as warm white.
    /// </summary>
    private static Color DamageNumberColor(FortDamageType type)
    {
        return FortDamageProfile.NormalizeType(type) switch
        {
            FortDamageType.Fire => new Color(1f, 0.52f, 0.16f),
            FortDamageType.Frost => new Color(0.62f, 0.88f, 1f),
            FortDamageType.Spirit => new Color(0.78f, 0.66f, 1f),
            FortDamageType.Bleed => new Color(0.92f, 0.16f, 0.18f),
            FortDamageType.Physical => new Color(1f, 0.94f, 0.82f),
            _ => new Color(0.86f, 0.88f, 0.9f)
        };
    }
}
