// Stand-in for Unity's entity system (Unity.Entities, Unity.Collections, Unity.Mathematics,
// Unity.Transforms): entities with component data and buffers in plain dictionaries, queries,
// worlds and their systems.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace Unity.Entities
{
    public record struct Entity(int Index, int Version)
    {
        public static Entity Null => default;
    }

    public struct ComponentType
    {
        public Type Type;
        public static ComponentType ReadOnly<T>() => new() { Type = typeof(T) };
        public static ComponentType ReadWrite<T>() => new() { Type = typeof(T) };
    }

    /// <summary>A buffer component: the entity's list of T.</summary>
    public readonly struct DynamicBuffer<T>
    {
        private readonly List<T> _items;
        internal DynamicBuffer(List<T> items) => _items = items;
        public int Length => _items.Count;
        public T this[int index] => _items[index];
        public void Add(T item) => _items.Add(item);
    }

    public sealed class EntityManager
    {
        private readonly Dictionary<Entity, Dictionary<Type, object>> _entities = new();
        private int _lastIndex;

        public Entity CreateEntity(params ComponentType[] types)
        {
            var e = new Entity(++_lastIndex, 1);
            _entities[e] = types.ToDictionary(t => t.Type, t => Activator.CreateInstance(t.Type));
            return e;
        }

        public bool Exists(Entity e) => _entities.ContainsKey(e);
        public void DestroyEntity(Entity e) => _entities.Remove(e);
        public bool HasComponent<T>(Entity e) => _entities.TryGetValue(e, out var c) && c.ContainsKey(typeof(T));
        public T GetComponentData<T>(Entity e) => (T)Components(e, typeof(T));
        public void AddComponentData<T>(Entity e, T value) => _entities[e][typeof(T)] = value;

        public void SetComponentData<T>(Entity e, T value)
        {
            Components(e, typeof(T));
            _entities[e][typeof(T)] = value;
        }

        public DynamicBuffer<T> AddBuffer<T>(Entity e)
        {
            var items = new List<T>();
            _entities[e][typeof(T)] = items;
            return new DynamicBuffer<T>(items);
        }

        public DynamicBuffer<T> GetBuffer<T>(Entity e, bool isReadOnly = false) => new((List<T>)Components(e, typeof(T)));

        public EntityQuery CreateEntityQuery(params ComponentType[] types) => new(this, types.Select(t => t.Type).ToArray());

        internal Entity[] With(Type[] types) =>
            _entities.Where(p => types.All(p.Value.ContainsKey)).Select(p => p.Key).OrderBy(e => e.Index).ToArray();

        private object Components(Entity e, Type type)
        {
            if (!_entities.TryGetValue(e, out var c)) throw new ArgumentException($"{e} does not exist");
            return c.TryGetValue(type, out var value) ? value : throw new ArgumentException($"{e} has no {type.Name}");
        }
    }

    /// <summary>The entities that have all of the query's components at the moment it is read.</summary>
    public sealed class EntityQuery
    {
        private readonly EntityManager _em;
        private readonly Type[] _types;
        internal EntityQuery(EntityManager em, Type[] types) { _em = em; _types = types; }
        public NativeArray<Entity> ToEntityArray(Allocator allocator) => new(_em.With(_types));
    }

    public class World : IDisposable
    {
        private static ulong _lastSequence;
        private readonly List<SystemBase> _systems = new();

        public World(string name) => Name = name;
        public string Name { get; }
        public ulong SequenceNumber { get; } = ++_lastSequence;
        public bool IsCreated { get; private set; } = true;
        public EntityManager EntityManager { get; } = new();

        public T GetExistingSystemManaged<T>() where T : SystemBase => _systems.OfType<T>().FirstOrDefault();

        public T GetOrCreateSystemManaged<T>() where T : SystemBase, new()
        {
            var sys = GetExistingSystemManaged<T>();
            if (sys != null) return sys;
            sys = new T { World = this };
            _systems.Add(sys);
            sys.Create();
            return sys;
        }

        /// <summary>
        /// Dispose only marks the world as no longer created; Unity's World.Dispose also destroys
        /// its systems and entities.
        /// </summary>
        public void Dispose() => IsCreated = false;
    }

    /// <summary>A system of a world; Update runs it once a frame.</summary>
    public abstract class SystemBase
    {
        public World World { get; internal set; }
        public EntityManager EntityManager => World.EntityManager;
        internal void Create() => OnCreate();
        /// <summary>
        /// OnUpdate runs on every Update here, while Unity skips it when the system's queries, or
        /// those it requires, match no entity.
        /// </summary>
        public virtual void Update() => OnUpdate();
        protected virtual void OnCreate() { }
        protected virtual void OnUpdate() { }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp }

    public struct NativeArray<T> : IDisposable, IEnumerable<T>
    {
        private readonly T[] _items;
        public NativeArray(T[] items) => _items = items;
        public int Length => _items.Length;
        public T this[int index] => _items[index];
        /// <summary>
        /// Dispose frees nothing here because the items sit in a managed array; Unity's NativeArray
        /// releases its native memory.
        /// </summary>
        public void Dispose() { }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct FixedString512Bytes
    {
        private readonly string _text;
        /// <summary>
        /// Text of any length fits here, while Unity's FixedString512Bytes is bounded to 512 bytes.
        /// </summary>
        public FixedString512Bytes(string text) => _text = text;
        public override string ToString() => _text ?? "";
    }
}

namespace Unity.Mathematics
{
    public record struct float3(float x, float y, float z);
    public record struct float4(float x, float y, float z, float w);
    public struct float4x4 { public float4 c0, c1, c2, c3; }
}

namespace Unity.Transforms
{
    public struct LocalToWorld { public Unity.Mathematics.float4x4 Value; }
}
