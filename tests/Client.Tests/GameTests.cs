/*
 * Tests that the client's start path builds a scene tree whose root holds a Utils node, called by
 * method name through Godot's Call, and that gameplay follows from it. Verification is a static
 * flag: starting the tree sets it and adding the main scene reads it, so each test sets or clears
 * it relative to StartTree on purpose. The spawner tests add the main scene and drive frames with
 * tree.Iteration().
 */
using System;
using System.Collections.Generic;
using Client.Global;
using Godot;
using Host;
using Xunit;

// The verification state is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Client.Tests
{
    /// <summary>Utils, the purchase signature check and the spawner, in a tree as the start builds it.</summary>
    public class GameTests
    {
        [Fact]
        public void StartOnDesktopVerifiesAndFillsTheSceneRegistry()
        {
            // Cleared first, so the assertion below shows that StartTree itself sets the flag
            // rather than an earlier test.
            VerificationState.IsVerified = false;

            var utils = Program.StartTree().Root.GetNode("Utils");

            Assert.True(VerificationState.IsVerified);
            Assert.Equal("res://scenes/enemies/enemy_spawner.tscn", ((PackedScene)utils.Call("GetSceneByName", "EnemySpawn", 0)).ResourcePath);
        }

        [Fact]
        public void SceneRegistryGivesTheSceneByTypeAndIndexAndThrowsOnAnUnknownType()
        {
            var utils = Program.StartTree().Root.GetNode("Utils");

            Assert.Equal("res://scenes/enemies/enemy3.tscn", ((PackedScene)utils.Call("GetSceneByName", "enemies", 3)).ResourcePath);
            Assert.Equal("res://scenes/pickups/PowerUps/SlowPowerUp.tscn", ((PackedScene)utils.Call("GetSceneByName", "powerups", 2)).ResourcePath);
            // An unknown type throws from the lookup instead of returning null.
            Assert.Throws<KeyNotFoundException>(() => utils.Call("GetSceneByName", "bosses", 0));
        }

        [Fact]
        public void NodePositionsGiveTheStoredPositionAndZeroForAnUnknownName()
        {
            var utils = Program.StartTree().Root.GetNode("Utils");

            utils.Call("AddNodePosition", new Dictionary<string, Vector2>() { { "player", new Vector2(3, -40) } });

            Assert.Equal(new Vector2(3, -40), utils.Call("GetPositionByName", "player"));
            // Unlike the scene lookup, an unknown name yields the zero vector instead of throwing.
            Assert.Equal(new Vector2(0, 0), utils.Call("GetPositionByName", "boss"));
        }

        [Fact]
        public void FlipCollisionPolygonMirrorsThePointsOnX()
        {
            // Each x is negated and y kept, so (1,2) becomes (-1,2) and (-3,4) becomes (3,4).
            var flipped = Utils.FlipCollisionPolygon(new[] { new Vector2(1, 2), new Vector2(-3, 4) });

            Assert.Equal(new[] { new Vector2(-1, 2), new Vector2(3, 4) }, flipped);
        }

        [Fact]
        public void SignatureCheckRefusesAnEmptyGameIdAndAForgedSignature()
        {
            // This is valid Base64 that was not produced by signing, so a false result comes from
            // the check rather than a decode failure.
            var forged = Convert.ToBase64String(new byte[128]);

            Assert.False(SignatureVerifier.VerifySignature("", "code", forged));
            Assert.False(SignatureVerifier.VerifySignature("game", "code", forged));
        }

        [Fact]
        public void SpawnerMovesAheadOfThePlayerAndSpawnsEnemiesPowerUpsAndAsteroids()
        {
            var tree = Program.StartTree();
            Program.AddMainScene(tree);

            // 1200 frames give the spawner time to move and create several spawns.
            for (var frame = 0; frame < 1200; frame++)
                tree.Iteration();

            var enemies = Program.CountSpawners(tree, "EnemySpawn");
            // Allows at most one power-up spawn per four enemy spawns and requires at least one;
            // for example, 20 enemy spawns allow 1 to 5.
            Assert.InRange(Program.CountSpawners(tree, "PowerUpSpawn"), 1, enemies / 4);
            Assert.InRange(Program.CountSpawners(tree, "AsteroidsSpawn"), 1, enemies / 4);
            // In Godot a smaller y is higher on screen, so a smaller y means the spawner is ahead
            // of the player.
            Assert.True(((Node2D)tree.Root.GetNode("main_scene/UnlimitedEnemies")).Position.y < ((Node2D)tree.Root.GetNode("main_scene/player")).Position.y);
        }

        [Fact]
        public void SpawnerMakesTheGameHarderOnThe8thEnemy()
        {
            var tree = Program.StartTree();
            Program.AddMainScene(tree);
            var spawner = tree.Root.GetNode("main_scene/UnlimitedEnemies");

            // After seven spawns the per-enemy counts are still 5, and the eighth spawn raises
            // both to 6.
            for (var enemy = 1; enemy <= 7; enemy++)
                spawner.Call("SpawnEnemy");
            Assert.Equal(5, spawner.Get("PowerUpsSpawnPerEnemy"));

            spawner.Call("SpawnEnemy");
            Assert.Equal(6, spawner.Get("PowerUpsSpawnPerEnemy"));
            Assert.Equal(6, spawner.Get("AsteroidsSpawnPerEnemy"));
        }

        [Fact]
        public void SpawnerRefusesToStartUnverified()
        {
            var tree = Program.StartTree();
            // Cleared after start undoes the start's verification, so adding the main scene sees
            // an unverified state.
            VerificationState.IsVerified = false;

            // Assert.Throws needs the exact Exception type, so a subclass would fail the test.
            Assert.Throws<Exception>(() => Program.AddMainScene(tree));
        }
    }
}
