using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FightTest;
using GTA;
using GTA.Math;
using GTA.Native;
using Xunit;
using static ShieldMod.Tests.Scene;

namespace ShieldMod.Tests
{
    public class JobTests
    {
        const string Anim = "combat@aim_variations@1h@gang/aim_variation_b";
        static readonly Hash DrawText = (Hash)0x6C188BE134E074AA;

        static void AssertAttached(Prop shield, Ped ped, Bone bone, Vector3 offset)
        {
            Assert.Same(ped, shield.AttachedTo);
            Assert.Equal((int)bone, shield.AttachedBone);
            Assert.Equal(offset, shield.AttachOffset);
            Assert.Equal(255, shield.Alpha);
        }

        [Fact]
        public void J2_ToggleKeyPutsTheShieldOnTheBackThenReleasesIt()
        {
            Ped player = Load();
            ScriptDomain.KeyDown(Keys.O);
            Prop shield = ShieldOf(player);
            Assert.True(shield.Model == new Model("prop_ballistic_shield"));
            Assert.True(shield.IsPersistent && shield.IsFireProof && shield.IsMeleeProof && shield.IsInvincible);
            AssertAttached(shield, player, Bone.SKEL_ROOT, new Vector3(0.0899995f, -0.255f, 0.260001f));

            ScriptDomain.KeyDown(Keys.O);
            Assert.Null(shield.AttachedTo);
            Assert.False(shield.IsPersistent);
        }
    }
}
