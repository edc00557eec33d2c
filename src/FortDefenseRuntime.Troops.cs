using System;
using Godot;

namespace MelreDex.Runtime;

public partial class FortDefenseRuntime
{
    /// <summary>
    /// Base damage of one troop strike before the passive multipliers applied in TroopAttack. The
    /// kind's own line, the shared troop upgrades and the wave raise it; boss vows scale the total.
    /// </summary>
    private float TroopDamage(TroopKind kind)
    {
        var wave = Math.Max(1, _wave);
        var damage = kind switch
        {
            TroopKind.Warrior => 16f + wave * 0.55f + _upgradeLevels["warrior_patrol"] * 3 + _upgradeLevels["warrior_veterans"] * 4 + _upgradeLevels["warrior_oath_banner"] * 3 + _upgradeLevels["young_warriors"] * 3 + _upgradeLevels["tempered_spears"] * 2,
            TroopKind.Spearman => 18f + wave * 0.6f + _upgradeLevels["spear_company"] * 4 + _upgradeLevels["long_spears"] + _upgradeLevels["braced_spears"] * 2 + _upgradeLevels["veteran_phalanx"] * 3 + _upgradeLevels["tempered_spears"] * 4 + _upgradeLevels["young_warriors"] * 2,
            TroopKind.Slinger => 13f + wave * 0.5f + _upgradeLevels["slinger_camp"] * 3 + _upgradeLevels["smooth_stones"] * 2 + _upgradeLevels["lead_bullets"] * 7 + _upgradeLevels["master_slingers"] * 3 + _upgradeLevels["steel_arrowheads"] * 3,
            TroopKind.Wolf => 12f + wave * 0.5f + _upgradeLevels["wolf_pack"] * 3 + _upgradeLevels["wolf_alpha"] * 2 + _upgradeLevels["wolf_hunters"] * 3 + _upgradeLevels["wolf_sidhe_bond"] * 3 + _upgradeLevels["young_warriors"] * 2,
            _ => 14f + wave * 0.55f + _upgradeLevels["ancestor_shrine"] * 3 + _upgradeLevels["hero_spirits"] * 4 + _upgradeLevels["champion_spirits"] * 5 + _majorUpgradeLevels["dead_hold_gate"] * 4,
        };
        var shared = _upgradeLevels["clan_hall"] * 2f + _upgradeLevels["elite_retinue"] * 2f;
        return (damage + shared) * BossVowTroopDamageMultiplier();
    }

    /// <summary>
    /// Living Bulwark multiplies the whole pool, so it outgrows the flat health upgrades.
    /// </summary>
    private float TroopMaxHp(TroopKind kind)
    {
        var wave = Math.Max(1, _wave);
        var hp = kind switch
        {
            TroopKind.Warrior => 120f + wave * 4.5f + _upgradeLevels["warrior_veterans"] * 22 + _upgradeLevels["kings_guard"] * 16 + _upgradeLevels["shield_banner"] * 10,
            TroopKind.Spearman => 135f + wave * 4.5f + _upgradeLevels["veteran_phalanx"] * 24 + _upgradeLevels["spear_company"] * 6,
            TroopKind.Slinger => 80f + wave * 3f + _upgradeLevels["slinger_camp"] * 5,
            TroopKind.Wolf => 95f + wave * 3.5f + _upgradeLevels["wolf_alpha"] * 10 + _upgradeLevels["wolf_hunters"] * 6 + _upgradeLevels["wolf_sidhe_bond"] * 6,
            _ => 90f + wave * 3.5f + _upgradeLevels["hero_spirits"] * 8 + _upgradeLevels["champion_spirits"] * 14 + _upgradeLevels["spirit_army"] * 4,
        };
        var shared = _upgradeLevels["interlocking_shields"] * 14f + _upgradeLevels["unbreakable_line"] * 14f + _upgradeLevels["chainmail"] * 12f + _upgradeLevels["elite_retinue"] * 12f + _upgradeLevels["clan_hall"] * 10f;
        return (hp + shared) * (1f + _majorUpgradeLevels["living_bulwark"] * 0.35f) * BossVowTroopHealthMultiplier();
    }

    /// <summary>
    /// The range is also how far a troop looks for a target, so melee kinds stay near their rally
    /// point until an enemy closes in.
    /// </summary>
    private float TroopRange(TroopKind kind)
    {
        return kind switch
        {
            TroopKind.Warrior => 92f,
            TroopKind.Spearman => 118f + _upgradeLevels["long_spears"] * 14 + _upgradeLevels["hedge_spears"] * 4,
            TroopKind.Slinger => 440f + _upgradeLevels["hill_slingers"] * 40 + _upgradeLevels["rocky_outcrop"] * 25,
            TroopKind.Wolf => 86f,
            _ => 300f + _upgradeLevels["hero_spirits"] * 10,
        };
    }

    /// <summary>
    /// Seconds between strikes. Bard songs with the battle hymn or war drums shorten it, and the
    /// 0.3 s floor applies after the cadence multiplier.
    /// </summary>
    private double TroopAttackCooldown(TroopKind kind)
    {
        var cooldown = kind switch
        {
            TroopKind.Warrior => 0.92,
            TroopKind.Spearman => 1.05 - _upgradeLevels["ashwood_shafts"] * 0.06,
            TroopKind.Slinger => 1.2 + _upgradeLevels["lead_bullets"] * 0.1,
            TroopKind.Wolf => 0.72,
            _ => 1.15,
        };
        if (HasEffect("bard_song_cadence"))
        {
            cooldown *= Math.Max(0.78, 0.9 - _upgradeLevels["war_drums"] * 0.02);
        }
        return Math.Max(0.3, cooldown * PassiveCadenceMultiplier());
    }

    private double TroopSpawnInterval(TroopKind kind)
    {
        var interval = kind switch
        {
            TroopKind.Warrior => 2.4,
            TroopKind.Spearman => 2.6,
            TroopKind.Slinger => 2.8,
            TroopKind.Wolf => 2.1,
            _ => 3.2 - _upgradeLevels["eternal_watch"] * 0.2,
        };
        interval -= _upgradeLevels["clan_muster"] * 0.15 + _upgradeLevels["inspiring_leader"] * 0.1 + _upgradeLevels["lament"] * 0.08;
        interval *= 1.0 - Math.Min(0.36, _majorUpgradeLevels["mustering_grounds"] * 0.12);
        return Math.Max(0.6, interval);
    }

    /// <summary>
    /// Each kind holds its own ring around the fort; the angle is a fraction of a turn.
    /// </summary>
    private static (float Radius, float Angle) TroopRingPlacement(TroopKind kind) => kind switch
    {
        TroopKind.Warrior => (310f, 0f),
        TroopKind.Spearman => (250f, 0.2f),
        TroopKind.Slinger => (170f, 0.45f),
        _ => (210f, 0.7f),
    };

    /// <summary>
    /// New troops leave from inside their ring, spread by the golden angle, so consecutive spawns
    /// never stack. Wolves join the pack instead.
    /// </summary>
    private Vector2 TroopSpawnPosition(TroopKind kind, int index)
    {
        var angle = index * 2.399f;
        if (kind == TroopKind.Wolf)
        {
            return _wolfPackPosition + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (40f + (index % 3) * 14f);
        }

        var (radius, offset) = TroopRingPlacement(kind);
        angle += offset * Mathf.Tau;
        return FortPosition + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (radius * 0.7f + (index % 3) * 14f);
    }

    /// <summary>
    /// Where an idle troop stands: its slot in the roving warrior formation, around the wolf pack,
    /// or on its kind's ring around the fort. The slot is the troop's order among its kind.
    /// </summary>
    private Vector2 TroopRallyPosition(TroopState troop)
    {
        var slot = 0;
        var count = 0;
        foreach (var other in _troops)
        {
            if (other.Kind != troop.Kind || other.IsNamedAlly)
            {
                continue;
            }

            if (ReferenceEquals(other, troop))
            {
                slot = count;
            }

            count++;
        }

        count = Math.Max(1, count);
        if (troop.Kind == TroopKind.Warrior && _upgradeLevels["warrior_roving_patrol"] > 0)
        {
            // The same grid the formation is drawn with, spaced for troop bodies.
            var columns = Math.Max(3, (int)MathF.Ceiling(MathF.Sqrt(count)));
            var spacing = _upgradeLevels["warrior_oath_banner"] > 0 ? 34f : 42f;
            return _warriorFormationPosition + new Vector2((slot % columns - (columns - 1) / 2f) * spacing, (slot / columns - (float)count / columns / 2f) * spacing * 0.82f);
        }

        if (troop.Kind == TroopKind.Wolf)
        {
            var wolfAngle = _wolfPackAngle + slot * Mathf.Tau / count;
            return _wolfPackPosition + new Vector2(Mathf.Cos(wolfAngle), Mathf.Sin(wolfAngle)) * (48f + (slot % 4) * 12f);
        }

        var (radius, offset) = TroopRingPlacement(troop.Kind);
        var angle = offset * Mathf.Tau + slot * Mathf.Tau / count;
        return FortPosition + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (radius + (slot % 3) * 12f);
    }

    /// <summary>
    /// The name under which troop damage is recorded; kill effects match on these names.
    /// </summary>
    private static string TroopDamageSource(TroopKind kind) => kind switch
    {
        TroopKind.Warrior => FortDefenseDamageSources.Warriors.DisplayName,
        TroopKind.Spearman => FortDefenseDamageSources.Spearmen.DisplayName,
        TroopKind.Slinger => FortDefenseDamageSources.Slingers.DisplayName,
        TroopKind.Wolf => "Wolf Pack",
        _ => FortDefenseDamageSources.AncestorSpirits.DisplayName,
    };

    /// <summary>
    /// One strike. Garrison units attack in their catalog mode; other troops attack by kind. The
    /// kind's upgrade riders follow either way.
    /// </summary>
    private void TroopAttack(TroopState troop, EnemyState target)
    {
        var toTarget = target.Position - troop.Position;
        if (toTarget.LengthSquared() > 0.01f)
        {
            troop.AimDirection = toTarget.Normalized();
        }

        var mode = troop.Garrison?.AttackMode ?? troop.Kind switch
        {
            TroopKind.Slinger => GarrisonAttackMode.Projectile,
            TroopKind.Spirit => GarrisonAttackMode.Spirit,
            _ => GarrisonAttackMode.Melee,
        };
        var damage = troop.Damage * PassiveDamageMultiplier() * mode switch
        {
            GarrisonAttackMode.Projectile => ProjectileDamageMultiplier(ProjectileKind.Visual),
            GarrisonAttackMode.Spirit => PassiveSpellPotencyMultiplier(),
            _ => PassiveMeleeDamageMultiplier(),
        };
        var wasAlive = target.Hp > 0f;
        if (troop.Garrison is not null)
        {
            PerformGarrisonAttack(troop, target, damage);
        }
        else if (mode == GarrisonAttackMode.Projectile)
        {
            var speed = 760f + _upgradeLevels["hill_slingers"] * 35;
            var lifetime = Math.Max(0.35, troop.Position.DistanceTo(target.Position) / speed + 0.12);
            FireProjectile(troop.Position, troop.AimDirection, damage, ProjectileKind.Visual, lifetime, speed, FortDefenseDamageSources.Slingers);
        }
        else if (mode == GarrisonAttackMode.Spirit)
        {
            DealDamage(target, damage, TroopDamageSource(troop.Kind), troop.IsTemporary, FortDamageType.Spirit);
            AddVfx("vfx.memory_spirit", target.Position, 90f, 0.3);
        }
        else
        {
            DamageEnemyWithMelee(target, damage, TroopDamageSource(troop.Kind), 0.68f, troop.IsTemporary);
        }

        if (target.Hp > 0f)
        {
            ApplyTroopKindRiders(troop.Kind, target, damage);
        }
        ApplyGarrisonTroopUpgradeRiders(troop, target, damage);
        // Choir of the Fifth Peace: troop kills lengthen the songs already playing.
        if (wasAlive && target.Hp <= 0f && _majorUpgradeLevels["fifth_peace_choir"] > 0)
        {
            foreach (var song in new[] { "bard_song_damage", "bard_song_defense", "bard_song_cadence" })
            {
                if (HasEffect(song))
                {
                    _effectTimers[song] += 0.2 + _majorUpgradeLevels["fifth_peace_choir"] * 0.1;
                }
            }
        }
        PlaySfx(TroopStrikeSfx(troop.Kind), 0.92f + _random.NextSingle() * 0.1f, 0.08);
    }

    /// <summary>
    /// Wolf and spirit strike effects; the warrior, spear and slinger riders live in
    /// ApplyGarrisonTroopUpgradeRiders.
    /// </summary>
    private void ApplyTroopKindRiders(TroopKind kind, EnemyState target, float damage)
    {
        var forge = _majorUpgradeLevels["unbroken_forge"];
        if (kind == TroopKind.Wolf)
        {
            if (_upgradeLevels["frost_bitten_fangs"] > 0 && HasBleedStatus(target))
            {
                ApplyChill(target, 0.7 + _upgradeLevels["frost_bitten_fangs"] * 0.2);
            }
            if (forge > 0)
            {
                ApplyBleed(target, damage * (0.12f + forge * 0.04f), 2.6, "Bleed");
            }
        }
        else if (kind == TroopKind.Spirit)
        {
            if (_upgradeLevels["eternal_watch"] > 0)
            {
                ApplySlowIndicator(target, 0.55 + _upgradeLevels["eternal_watch"] * 0.08);
            }
            if (forge > 0)
            {
                ApplyChill(target, 0.6 + forge * 0.15);
            }
        }
    }

    private static string TroopSpawnSfx(TroopKind kind) => kind == TroopKind.Spirit ? "relic.echo" : "troop.spawn";

    private static string TroopStrikeSfx(TroopKind kind) => kind == TroopKind.Slinger ? "arrow.shot" : "troop.strike";

    private static string TroopDownSfx(TroopKind kind) => kind == TroopKind.Spirit ? "relic.echo" : "troop.down";

    /// <summary>
    /// Adds a troop that leaves when its seconds run out. It is built like a spawned troop, so
    /// garrison units rotate in, scaled by strengthScale.
    /// </summary>
    private void SummonTemporaryTroop(TroopKind kind, Vector2 position, double seconds, float strengthScale)
    {
        var troop = CreateClanTroop(kind, position, strengthScale, 0.1);
        troop.IsTemporary = true;
        troop.TemporarySeconds = seconds;
        _troops.Add(troop);
        AddVfx("vfx.oath_echo", troop.Position, 70f, 0.3);
        PlaySfx(TroopSpawnSfx(kind), 1.04f, 0.18);
    }

    private float TroopMoveSpeed(TroopState troop)
    {
        var speed = troop.IsNamedAlly ? 170f : troop.Kind switch
        {
            TroopKind.Warrior => 150f,
            TroopKind.Spearman => 135f,
            TroopKind.Slinger => 140f,
            TroopKind.Wolf => 230f + _upgradeLevels["wolf_sidhe_bond"] * 18f,
            _ => 175f,
        };
        return speed * GarrisonMoveMultiplier(troop) * (1f + _upgradeLevels["heroic_charge"] * 0.05f);
    }

    /// <summary>
    /// Steps toward the goal without overshooting and stays inside the arena, with the margins
    /// CreateClanTroop uses.
    /// </summary>
    private void MoveTroopToward(TroopState troop, Vector2 goal, double delta)
    {
        var toGoal = goal - troop.Position;
        if (toGoal.LengthSquared() <= 4f)
        {
            return;
        }

        var distance = toGoal.Length();
        var direction = toGoal / distance;
        troop.AimDirection = direction;
        troop.Position = ClampToCurrentArena(troop.Position + direction * Math.Min(distance, TroopMoveSpeed(troop) * (float)delta), 135f, 140f, 125f);
    }

    /// <summary>
    /// Runs before the fallen troop leaves the list. A lost troop breaks troop vows, and near the
    /// fort it feeds The Wall That Remembers, which pulses at every tenth memory stack.
    /// </summary>
    private void HandleTroopDefeated(TroopState troop)
    {
        BreakBossVows(BossVowBreachCondition.TroopLost, "a troop defender fell");
        var wallRemembers = _majorUpgradeLevels["wall_remembers"];
        if (wallRemembers <= 0 || troop.Position.DistanceTo(FortPosition) > AreaRadius(520f))
        {
            return;
        }

        _wallMemoryStacks = Math.Min(60, _wallMemoryStacks + 1);
        AddEffect("wall_remembers", 2.5 + wallRemembers * 0.5);
        if (_wallMemoryStacks % 10 == 0)
        {
            var radius = 360f + wallRemembers * 40f;
            DamageEnemiesNear(FortPosition, radius, (18f + Math.Max(1, _wave) * 0.5f) * (1f + wallRemembers * 0.25f), FortDefenseDamageSources.WallRemembers);
            KnockEnemiesBack(FortPosition, radius, 40f + wallRemembers * 10f);
            AddVfx("vfx.shield_wall", FortPosition, radius + 20f, 0.5);
        }
    }

    /// <summary>
    /// Moves the roving formation toward the densest enemy cell of the separation grid, or the
    /// enemy nearest the fort when the grid is empty, on a leash around the fort.
    /// </summary>
    private void UpdateWarriorFormation(double delta)
    {
        Vector2? cluster = null;
        var bestCount = 0;
        var bestDistance = float.MaxValue;
        foreach (var bucket in _enemySeparationBuckets.Values)
        {
            var count = 0;
            var sum = Vector2.Zero;
            foreach (var enemy in bucket)
            {
                if (enemy.Hp <= 0f)
                {
                    continue;
                }

                count++;
                sum += enemy.Position;
            }

            if (count == 0)
            {
                continue;
            }

            var center = sum / count;
            var distance = center.DistanceSquaredTo(FortPosition);
            if (count > bestCount || (count == bestCount && distance < bestDistance))
            {
                cluster = center;
                bestCount = count;
                bestDistance = distance;
            }
        }

        if (cluster is null)
        {
            foreach (var enemy in _enemies)
            {
                var distance = enemy.Position.DistanceSquaredTo(FortPosition);
                if (enemy.Hp > 0f && distance < bestDistance)
                {
                    cluster = enemy.Position;
                    bestDistance = distance;
                }
            }
        }

        if (cluster is not { } goal)
        {
            return;
        }

        var leash = AreaRadius(900f + _upgradeLevels["warrior_roving_patrol"] * 60f);
        if (goal.DistanceTo(FortPosition) > leash)
        {
            goal = FortPosition + (goal - FortPosition).Normalized() * leash;
        }

        var toGoal = goal - _warriorFormationPosition;
        var remaining = toGoal.Length() - 48f;
        if (remaining <= 0f)
        {
            return;
        }

        var speed = 165f + _upgradeLevels["warrior_roving_patrol"] * 18f + _upgradeLevels["warrior_oath_banner"] * 10f + _upgradeLevels["heroic_charge"] * 8f;
        _warriorFormationPosition = ClampToCurrentArena(_warriorFormationPosition + toGoal.Normalized() * Math.Min(remaining, speed * (float)delta), 135f, 140f, 125f);
    }

    /// <summary>
    /// The pack circles its centre and hunts the enemy nearest to it within a leash around the
    /// fort, returning to its den beside the fort when nothing is in reach.
    /// </summary>
    private void UpdateWolfPack(double delta)
    {
        var bond = _upgradeLevels["wolf_sidhe_bond"];
        _wolfPackAngle = Mathf.Wrap(_wolfPackAngle + (float)delta * (1.3f + bond * 0.12f), 0f, Mathf.Tau);
        var leash = AreaRadius(980f + _upgradeLevels["wolf_hunters"] * 40f);
        EnemyState prey = null;
        var best = float.MaxValue;
        foreach (var enemy in _enemies)
        {
            if (enemy.Hp <= 0f || enemy.Position.DistanceTo(FortPosition) > leash)
            {
                continue;
            }

            var distance = enemy.Position.DistanceSquaredTo(_wolfPackPosition);
            if (distance < best)
            {
                prey = enemy;
                best = distance;
            }
        }

        var goal = prey?.Position ?? FortPosition + new Vector2(260.0f, 260.0f);
        var toGoal = goal - _wolfPackPosition;
        var remaining = toGoal.Length() - (prey is null ? 2f : 36f);
        if (remaining <= 0f)
        {
            return;
        }

        var speed = 190f + bond * 22f + _upgradeLevels["wolf_alpha"] * 6f;
        _wolfPackPosition = ClampToCurrentArena(_wolfPackPosition + toGoal.Normalized() * Math.Min(remaining, speed * (float)delta), 135f, 140f, 125f);
    }

    private Vector2 WolfPackCenter() => _wolfPackPosition;

    /// <summary>
    /// The Drunken Warrior staggers toward the nearest enemy while his axe spins, and whirls through
    /// everything in his radius on his own timer. Blood Axe whirls Bleed and Flaming Axe whirls
    /// Burn; his kills this wave widen and strengthen the whirl.
    /// </summary>
    private void UpdateDrunkenWarrior(double delta)
    {
        var whirl = _upgradeLevels["drunken_whirl"];
        _drunkenWarriorAngle = Mathf.Wrap(_drunkenWarriorAngle + (float)delta * (5f + whirl * 1.5f), 0f, Mathf.Tau);
        EnemyState target = null;
        var best = float.MaxValue;
        foreach (var enemy in _enemies)
        {
            var distance = enemy.Position.DistanceSquaredTo(_drunkenWarriorPosition);
            if (enemy.Hp > 0f && distance < best)
            {
                target = enemy;
                best = distance;
            }
        }

        var goal = target?.Position ?? FortPosition + new Vector2(-280f, 260.0f);
        var toGoal = goal - _drunkenWarriorPosition;
        var remaining = toGoal.Length() - (target is null ? 2f : 28f);
        if (remaining > 0f)
        {
            // The heading sways with the spin, so he never walks a straight line.
            var heading = toGoal.Normalized().Rotated(Mathf.Sin(_drunkenWarriorAngle * 0.5f) * 0.35f);
            _drunkenWarriorPosition = ClampToCurrentArena(_drunkenWarriorPosition + heading * Math.Min(remaining, DrunkenWarriorSpeed() * (float)delta), 135f, 140f, 125f);
        }

        _drunkenWarriorTimer -= delta;
        if (_drunkenWarriorTimer > 0 || target is null)
        {
            return;
        }

        _drunkenWarriorTimer = Math.Max(0.18, (0.62 - whirl * 0.04) * PassiveCadenceMultiplier() * DrunkenWarriorManyTeachersCadenceMultiplier());
        var radius = AreaRadius(DrunkenWarriorRadius());
        var damage = DrunkenWarriorDamage();
        var statusScale = DrunkenWarriorStatusMultiplier();
        var bloodAxe = _upgradeLevels["blood_axe"];
        var flamingAxe = _upgradeLevels["flaming_axe"];
        var cap = DrunkenWarriorTargetCap();
        _garrisonTargetScratch.Clear();
        foreach (var enemy in _enemies)
        {
            if (enemy.Hp > 0f && enemy.Position.DistanceTo(_drunkenWarriorPosition) <= radius)
            {
                _garrisonTargetScratch.Add(enemy);
            }
        }

        _garrisonTargetScratch.Sort((left, right) => left.Position.DistanceSquaredTo(_drunkenWarriorPosition).CompareTo(right.Position.DistanceSquaredTo(_drunkenWarriorPosition)));
        for (var index = 0; index < _garrisonTargetScratch.Count && index < cap; index++)
        {
            var enemy = _garrisonTargetScratch[index];
            DamageEnemyWithMelee(enemy, damage, FortDefenseDamageSources.DrunkenWarrior, statusScale);
            if (enemy.Hp <= 0f)
            {
                _drunkenWarriorWaveKills++;
                continue;
            }

            if (bloodAxe > 0)
            {
                ApplyBleed(enemy, damage * (0.18f + bloodAxe * 0.05f) * statusScale, 2.8 + bloodAxe * 0.3, "Bleed");
            }
            if (flamingAxe > 0)
            {
                ApplyBurn(enemy, damage * (0.12f + flamingAxe * 0.04f) * statusScale, 2.6 + flamingAxe * 0.3, "Burn");
            }
        }

        _garrisonTargetScratch.Clear();
        if (_majorUpgradeLevels["many_teachers"] > 0)
        {
            AddVfx("vfx.many_teachers", _drunkenWarriorPosition, radius, 0.4);
            PlaySfx("mythic.many_teachers", 0.96f + _random.NextSingle() * 0.08f, 0.6);
        }
        else
        {
            AddVfx("vfx.drunken_whirl", _drunkenWarriorPosition, radius, 0.4);
        }
    }

    /// <summary>
    /// The bard stands beside the fort and sways; only drawing and song effects read this.
    /// </summary>
    private Vector2 DrunkenBardPosition()
    {
        var sway = Mathf.Sin(Time.GetTicksMsec() / 1400f) * 0.12f;
        return FortPosition + new Vector2(190f, 0f).Rotated(0.62f + sway);
    }

    /// <summary>
    /// Each song raises damage and fort defense for a while (and attack speed with the battle hymn
    /// or war drums), and pulses spirit damage through the song radius drawn around the fort. The
    /// Sídhe Fog Bell adds Mist and Chill and punishes slowed enemies; the Choir of the Fifth Peace
    /// carries the pulse across the whole battlefield.
    /// </summary>
    private void UpdateDrunkenBard(double delta)
    {
        _bardSongTimer -= delta;
        if (_bardSongTimer > 0)
        {
            return;
        }

        var song = _upgradeLevels["bard_song"];
        var hymn = _upgradeLevels["bard_battle_hymn"];
        var drums = _upgradeLevels["war_drums"];
        var bell = _upgradeLevels["sidhe_fog_bell"];
        var choir = _majorUpgradeLevels["fifth_peace_choir"];
        _bardSongTimer = Math.Max(2.2, 6.0 - song * 0.3 - drums * 0.2) * PassiveCadenceMultiplier();
        var duration = 3.2 + song * 0.6 + _upgradeLevels["bard_hall"] * 0.25 + _upgradeLevels["epic_ballad"] * 0.3;
        AddEffect("bard_song_damage", duration);
        AddEffect("bard_song_defense", duration);
        if (hymn > 0 || drums > 0)
        {
            AddEffect("bard_song_cadence", duration);
        }

        var radius = choir > 0 ? float.MaxValue : AreaRadius(260 + _upgradeLevels["bard_resonant_refrain"] * 30);
        var damage = (8f + Math.Max(1, _wave) * 0.5f + song * 4 + hymn * 3 + _upgradeLevels["epic_ballad"] * 3 + choir * 10) * PassiveSpellPotencyMultiplier();
        var source = choir > 0 ? FortDefenseDamageSources.ChoirFifthPeace : FortDefenseDamageSources.DrunkenBard;
        foreach (var enemy in _enemies)
        {
            if (enemy.Hp <= 0f || enemy.Position.DistanceTo(FortPosition) > radius)
            {
                continue;
            }

            // The slow check is read before the bell adds its own Mist and Chill.
            var slowed = HasChillStatus(enemy) || HasMistStatus(enemy) || enemy.SlowIndicatorSeconds > 0;
            DealDamage(enemy, damage, source);
            if (bell > 0 && enemy.Hp > 0f)
            {
                ApplyMist(enemy, 0.9 + bell * 0.2);
                ApplyChill(enemy, 0.6 + bell * 0.15);
                if (slowed)
                {
                    DealDamage(enemy, damage * (0.3f + bell * 0.1f), FortDefenseDamageSources.SidheFogBell);
                }
            }
        }

        AddVfx("vfx.bard_song", DrunkenBardPosition(), choir > 0 ? 520f : 340f, 0.85);
    }

    /// <summary>
    /// Lifetime of a timed spark turret of the given level.
    /// </summary>
    private static double SparkTurretDurationSeconds(int level) => 7.5 + level * 1.8;

    /// <summary>
    /// The clan's fort signature: a repair on its interval, spent on the weakest damaged wall or
    /// else on a damaged fort, and a volley of the signature's projectiles at the nearest enemies
    /// once targets are in reach. TryApplyFortSignatureProjectileImpact adds the volley trait.
    /// </summary>
    private void UpdateClanFortSignatures(double delta)
    {
        var signature = CurrentClanContent.FortSignature;
        _fortSignatureRepairTimer -= delta;
        if (_fortSignatureRepairTimer <= 0)
        {
            _fortSignatureRepairTimer = signature.RepairIntervalSeconds;
            if (RepairWeakestWallFromSignature(signature.RepairAmount))
            {
                _fortSignatureRepairs++;
            }
            else if (_fortHp < _fortMaxHp)
            {
                RepairFort(signature.RepairAmount);
                AddVfx("trials_vfx_heal", FortPosition, 120f, 0.3);
                _fortSignatureRepairs++;
            }
        }

        _fortSignatureVolleyTimer -= delta;
        if (_fortSignatureVolleyTimer > 0)
        {
            return;
        }

        var range = 820f + _upgradeLevels["watchtower"] * 40 + _upgradeLevels["hill_fort"] * 45;
        _garrisonTargetScratch.Clear();
        foreach (var enemy in _enemies)
        {
            if (enemy.Hp > 0f && enemy.Position.DistanceTo(FortPosition) <= range)
            {
                _garrisonTargetScratch.Add(enemy);
            }
        }

        if (_garrisonTargetScratch.Count == 0)
        {
            // The volley waits, ready, until something comes into range.
            return;
        }

        _fortSignatureVolleyTimer = signature.VolleyIntervalSeconds;
        _fortSignatureVolleys++;
        _garrisonTargetScratch.Sort((left, right) => left.Position.DistanceSquaredTo(FortPosition).CompareTo(right.Position.DistanceSquaredTo(FortPosition)));
        var shots = Math.Min(_garrisonTargetScratch.Count, Math.Min(8, 3 + _upgradeLevels["archer_post"]));
        var damage = FortSignatureDamage(signature);
        const float speed = 820f;
        for (var index = 0; index < shots; index++)
        {
            var target = _garrisonTargetScratch[index];
            var start = FortPosition + new Vector2(-60f + _random.NextSingle() * 120f, -70f);
            var toTarget = target.Position - start;
            var direction = toTarget.LengthSquared() <= 0.01f ? Vector2.Up : toTarget.Normalized();
            FireProjectile(start, direction, damage, ProjectileKind.Visual, Math.Max(0.35, toTarget.Length() / speed + 0.08), speed, signature.DamageSource);
        }

        _garrisonTargetScratch.Clear();
        PlaySfx("arrow.shot", 0.9f + _random.NextSingle() * 0.08f, 0.12);
    }
}
