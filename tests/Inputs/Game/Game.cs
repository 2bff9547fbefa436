// Linker test input: a small game built on the engine stand-in.
using System;
using UnityEngine;
using UnityEngine.Scripting;

namespace Game
{
    /// <summary>
    /// Player gets the Rigidbody once in Start and uses it on each Update. Spawner is reached only
    /// through the Type.GetType string, and WeatherSubsystem only through typeof; both results are
    /// discarded.
    /// </summary>
    public class Player : MonoBehaviour
    {
        /// <summary>
        /// inventory is private but marked SerializeField. Item is referenced only by Inventory's
        /// first field.
        /// </summary>
        [SerializeField] Inventory inventory;
        Rigidbody body;
        int hp = 10;

        void Start()
        {
            body = GetComponent<Rigidbody>();
            var spawnerType = Type.GetType("Game.Spawner");
            var weatherType = typeof(WeatherSubsystem);
        }

        void Update()
        {
            hp = Damage.Apply(hp);
            body.AddForce(hp);
        }
    }

    public static class Damage
    {
        public static int Apply(int hp) { return Clamp(hp); }
        static int Clamp(int hp) { return hp; }
    }

    [Serializable]
    public class Inventory
    {
        public int slots;
        public Item first;
    }

    [Serializable]
    public class Item
    {
        public int weight;
    }

    public class GameSettings : ScriptableObject
    {
        public int difficulty;
    }

    /// <summary>
    /// SaveSystem carries Preserve, and neither it nor Unused is named by any code here.
    /// </summary>
    [Preserve]
    public class SaveSystem
    {
        public void Save() { }
    }

    public class Spawner
    {
        public Spawner() { }
    }

    public class WeatherSubsystem : ISubsystem
    {
        public WeatherSubsystem() { }
    }

    public class Unused
    {
        public void Never() { }
    }
}
