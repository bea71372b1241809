/*
 * Moves a spawner body upward ahead of the player in 1000-unit steps. While it travels, it spawns
 * enemies at one of two side markers, plus a power-up and an asteroid every Nth enemy. Two
 * repeating timers drive it: one rerolls the speed and one spawns while IsGenerating is set. Every
 * eighth enemy shifts those counts and shortens both timers. _Ready requires IsVerified, the Utils
 * node and main_scene/player.
 */
using Godot;
using System;
using Client;
using Client.Global;

namespace Client.Global
{
    public class UnlimitedEnemies : KinematicBody2D
    {
        /// <summary>
        /// Starting number of seconds between speed rerolls.
        /// </summary>
        [Export]
        private float SpeedChanger = 0.5f;

        /// <summary>
        /// Starting number of seconds between spawn attempts.
        /// </summary>
        [Export]
        private float SpawnChanger = 0.4f;

        /// <summary>
        /// Enemies per power-up. MakeGameHarder raises it.
        /// </summary>
        [Export]
        private int PowerUpsSpawnPerEnemy = 5;

        /// <summary>
        /// Enemies per asteroid. MakeGameHarder lowers it, and since the check uses &gt;=, a value
        /// of one or less puts an asteroid with every enemy.
        /// </summary>
        [Export]
        private int AsteroidsSpawnPerEnemy = 7;

        private int EnemyPerPowerUp;

        private int AsteroidPerEnemy;

        private PackedScene EnemySpawn;

        private PackedScene PowerUpsSpawn;

        private PackedScene AsteroidsSpawn;

        private bool IsGenerating;

        /// <summary>
        /// Either 0 or 1, used as a multiplier that stops or starts the body.
        /// </summary>
        private int IsMoving;

        /// <summary>
        /// Negative y moves the body up the screen.
        /// </summary>
        private int MotionSpeed = -3800;

        /// <summary>
        /// Target y the body travels to. Its magnitude grows by 1000 each frame while the player is
        /// within 5000 of it.
        /// </summary>
        private float SpawnOffset = -1000;

        private Vector2 Motion;

        private Timer SpeedChangerTimer;

        private Timer SpawnChangerTimer;

        private Position2D LeftEnemiesGen;

        private Position2D RightEnemiesGen;

        private KinematicBody2D Player;

        private Node2D MainScene;

        private Node Utils;

        private int HardnessOffset;

        private const int HarderPerEnemy = 8;
        
        public override void _Ready()
        {
            if (!VerificationState.IsVerified)
            {
                throw new Exception("You have to verify your Purchase For More Information , Check The Documentation");
            }
            this.Utils = GetNode("/root/Utils");
            this.MainScene = (Node2D)this.GetNode("/root/main_scene");

            this.Player = (KinematicBody2D)this.GetNode("/root/main_scene/player");

            this.LeftEnemiesGen = (Position2D)this.GetNode("LeftEnemiesGen");
            this.RightEnemiesGen = (Position2D)this.GetNode("RightEnemiesGen");

            this.EnemySpawn = (PackedScene)this.Utils.Call("GetSceneByName", "EnemySpawn", 0);
            this.PowerUpsSpawn = (PackedScene)this.Utils.Call("GetSceneByName", "PowerUpSpawn", 0);
            this.AsteroidsSpawn = (PackedScene)this.Utils.Call("GetSceneByName", "AsteroidsSpawn", 0);

            this.SpeedChangerTimer = new Timer()
            {
                WaitTime = this.SpeedChanger,
                OneShot = false
            };

            this.SpeedChangerTimer.Connect("timeout", this, nameof(this.OnSpeedTimerElapsed));

            this.AddChild(this.SpeedChangerTimer);
            this.SpeedChangerTimer.Start();

            this.SpawnChangerTimer = new Timer()
            {
                WaitTime = this.SpawnChanger,
                OneShot = false
            };

            this.SpawnChangerTimer.Connect("timeout", this, nameof(this.OnEnemySpawnTimer));

            this.AddChild(this.SpawnChangerTimer);
            this.SpawnChangerTimer.Start();
        }

        public override void _PhysicsProcess(float delta)
        {
            // Example: with the player at y 0 and SpawnOffset -1000, 1000 < 5000, so the offset
            // steps to -2000 and so on over later frames, stopping at -5000, where 5000 is no
            // longer below 5000.
            if (-this.SpawnOffset - Math.Abs(this.Player.Position.y) < 5000 )
            {
                this.IsGenerating = true;
                this.SpawnOffset -= 1000;
                this.IsMoving = 1;
            }

            // Movement stops once the body reaches the target. The absolute values assume travel
            // toward negative y.
            if (Math.Abs(this.Position.y) >= -this.SpawnOffset)
            {
                this.IsGenerating = false;
                this.IsMoving = 0;
            }

            // MoveAndSlide takes a velocity per second and applies the frame delta itself.
            this.Motion = new Vector2(0, this.MotionSpeed * this.IsMoving);

            MoveAndSlide(this.Motion);
        }

        private void OnSpeedTimerElapsed()
        {
            Random random = new Random();
            // The upper bound is exclusive, so the speed falls between -3800 and -2801.
            this.MotionSpeed = random.Next(-3800, -2800);
        }

        private void OnEnemySpawnTimer()
        {
            if (this.IsGenerating)
            {
                // Deferred so the new instance is added after the timeout callback has finished.
                this.CallDeferred(nameof(this.SpawnEnemy));
            }
        }

        private void SpawnEnemy()
        {
            var enemy = (Position2D)this.EnemySpawn.Instance();

            // random x pos in range 
            var random = new Random();
            // Picks either side with even odds. The power-up and the asteroid reuse this x.
            var xPos = random.Next(2) == 0 ? this.LeftEnemiesGen.GlobalPosition.x : this.RightEnemiesGen.GlobalPosition.x;

            enemy.Position = new Vector2(xPos, this.Position.y);

            this.MainScene.AddChild(enemy);


            this.EnemyPerPowerUp += 1;

            // The threshold only ever rises, so the counter meets it exactly. Starting at 5, the
            // first power-up comes with the fifth enemy.
            if(this.EnemyPerPowerUp == this.PowerUpsSpawnPerEnemy)
            {

                var powerUp = (Position2D)this.PowerUpsSpawn.Instance();
                powerUp.Position = new Vector2(xPos, this.Position.y);
                this.MainScene.AddChild(powerUp);

                this.EnemyPerPowerUp = 0;
            }

            this.AsteroidPerEnemy += 1;

            if(this.AsteroidPerEnemy >= this.AsteroidsSpawnPerEnemy)
            {

                var asteroid = (Position2D)this.AsteroidsSpawn.Instance();
                asteroid.Position = new Vector2(xPos, this.Position.y);
                this.MainScene.AddChild(asteroid);

                this.AsteroidPerEnemy = 0;
            }


            this.HardnessOffset += 1;

            // Difficulty rises on every 8th enemy.
            if(this.HardnessOffset >= HarderPerEnemy)
            {
                this.MakeGameHarder();

                this.HardnessOffset = 0;
            }
        }

        /// <summary>
        /// After the first call a power-up comes every 6 enemies and an asteroid every 6, and the
        /// spawn wait is 0.39 s. Each wait loses 0.01 per call until it is no longer above 0.15.
        /// </summary>
        private void MakeGameHarder()
        {
            this.PowerUpsSpawnPerEnemy += 1;
            this.AsteroidsSpawnPerEnemy -= 1;

            this.SpawnChangerTimer.WaitTime -= (this.SpawnChangerTimer.WaitTime > 0.15f) ? 0.01f : 0;
            this.SpeedChangerTimer.WaitTime -= (this.SpeedChangerTimer.WaitTime > 0.15f) ? 0.01f : 0;
        }
    }
}
