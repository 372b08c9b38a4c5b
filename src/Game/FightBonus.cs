namespace FE3HAccess.Game;

/// <summary>
/// What the fight itself adds to one attack: the combat abilities of both sides that hold for it,
/// the damage dealt and taken, and the target's avoid against physical and far attacks. Atk, Hit,
/// OwnAvoid and Guard are scaled with the figures they join; LaterAvoid and Damage are added after.
/// </summary>
internal sealed record FightBonus(int Atk, int Hit, int OwnAvoid, int LaterAvoid, int Guard, int Damage,
    int AttackerAs, int TargetAs)
{
    /// <summary>
    /// The bonus of `atk` (figures a, standing on `from`) attacking `tgt` (figures d, standing on
    /// `stand`). Null when something in the fight can't be settled: an ability the figures don't
    /// model, one whose condition or hold is unknown, or a standing sum that can't be read.
    /// </summary>
    internal static FightBonus? Of(BattleContext ctx, NumbersRule r, BattleUnit atk, Numbers a, BattleUnit tgt, Numbers d,
        (int x, int y) from, (int x, int y) stand)
    {
        if (a.FightSpecial || d.FightSpecial || a.Dealt is not { } dealt || d.Taken is not { } taken)
        {
            return null;
        }

        // An attack from two squares or more away counts as far.
        bool far = Math.Abs(from.x - stand.x) + Math.Abs(from.y - stand.y) >= 2;
        int atkB = 0, hit = 0, own = 0, later = 0, guard = 0, damage = dealt + taken, asA = 0, asT = 0;
        if (!a.Magic)
        {
            if (d.PhysicalAvo is not { } pa) return null;
            later += pa;
        }
        if (far)
        {
            if (d.FarAvo is not { } fa) return null;
            later += fa;
        }

        foreach (var x in a.CombatAbilities)
        {
            if (Holds(r, x, a, d, defending: false) is not { } holds) return null;
            if (!holds) continue;
            foreach (var (p, v) in x.Props)
            {
                // The attacker's own defences do nothing in its attack.
                if (p == r.Int("propMt") || a.Magic && p == r.Int("propMagicAtk")) atkB += v;
                else if (p == r.Int("propHit")) hit += v;
                else if (p == r.Int("propAs")) asA += v;
                else if (p == r.Int("propDealt")) damage += v;
                else if (!Defence(r, p) && p != r.Int("propCrit") && p != r.Int("propMagicAtk")) return null;
            }
        }

        foreach (var x in d.CombatAbilities)
        {
            if (Holds(r, x, d, a, defending: true) is not { } holds) return null;
            if (!holds) continue;
            foreach (var (p, v) in x.Props)
            {
                // Avoid counts against both kinds of attack, magic avoid against magic only.
                if (p == r.Int("propAvo") || a.Magic && p == r.Int("propMagicAvo")) own += v;
                else if (p == r.Int(a.Magic ? "propRsl" : "propPrt")) guard += v;
                else if (p == r.Int("propAs")) asT += v;
                else if (p == r.Int("propTaken")) damage += v;
                else if (!a.Magic && p == r.Int("propPhysicalAvo") || far && p == r.Int("propFarAvo")) later += v;
                // The target's attack figures do nothing while it is attacked.
                else if (Defence(r, p)) continue;
                else if (p != r.Int("propMt") && p != r.Int("propMagicAtk") && p != r.Int("propHit")
                    && p != r.Int("propCrit") && p != r.Int("propDealt")) return null;
            }
        }

        return new FightBonus(atkB, hit, own, later, guard, damage, asA, asT);
    }

    // The properties that only defend.
    private static bool Defence(NumbersRule r, int p) =>
        p == r.Int("propAvo") || p == r.Int("propMagicAvo") || p == r.Int("propPrt") || p == r.Int("propRsl")
        || p == r.Int("propTaken") || p == r.Int("propPhysicalAvo") || p == r.Int("propFarAvo");

    /// <summary>
    /// Whether a combat ability holds in this fight: never on defence for one that needs the unit to
    /// initiate; always for a passing condition; by both weapons for a self/foe one. A gambit
    /// condition holds for no plain attack and can't be settled for a gambit. Null when unknown, or
    /// when the ability may hold but the unit may not have it.
    /// </summary>
    private static bool? Holds(NumbersRule r, CombatAbility x, Numbers self, Numbers foe, bool defending)
    {
        bool? holds = defending && x.Initiating ? false
            : r.In("c2Pass", x.C2) ? true
            : x.C2 == r.Int("c2Gambit") ? (self.Gambit && !defending ? null : false)
            : x.C2 == r.Int("c2SelfFoe") ? (Wields(r, self, x.M0) is { } s && Wields(r, foe, x.M1) is { } f ? s && f : null)
            : null;
        return x.Uncertain && holds != false ? null : holds;
    }

    /// <summary>Whether the unit's weapon is of the code's type; the magic code takes any of the
    /// three kinds of magic. Null when the weapon type is unknown.</summary>
    private static bool? Wields(NumbersRule r, Numbers u, int code) => u.WeaponType is not int type ? null
        : code == r.Int("magicWeaponCode")
            ? type == r.Int("typeBlack") || type == r.Int("typeWhite") || type == r.Int("typeDark")
            : type == code;
}
