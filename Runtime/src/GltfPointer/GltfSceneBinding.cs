using System;
using System.Collections.Generic;
using GLTFast;
using UnityEngine;

namespace GltfPointer
{
    /// <summary>
    /// Đối chiếu node glTF với mọi GameObject được dựng từ nó.
    /// </summary>
    public sealed class GltfSceneBinding
    {
        /// <summary>
        /// If the same node index is created twice, the later GameObject replaces the earlier one
        /// here. The earlier one stays in nodeObjects.
        /// </summary>
        readonly Dictionary<int, GameObject> nodes = new();
        /// <summary>
        /// This set lets FindOnNode tell a child that is itself a node apart from a helper object
        /// built for the node.
        /// </summary>
        readonly HashSet<GameObject> nodeObjects = new();
        /// <summary>
        /// Only meshes whose GameObject has a SkinnedMeshRenderer are recorded. Several meshes
        /// added for one node are appended to that node's list.
        /// </summary>
        readonly Dictionary<int, List<SkinnedMeshRenderer>> skinned = new();

        public GltfSceneBinding(GameObjectInstantiator instantiator)
        {
            instantiator.NodeCreated += (nodeIndex, go) =>
            {
                nodes[(int)nodeIndex] = go;
                nodeObjects.Add(go);
            };
            instantiator.MeshAdded += (go, nodeIndex, meshName, meshResult, joints, rootJoint, weights, meshNumeration) =>
            {
                if (!go.TryGetComponent(out SkinnedMeshRenderer renderer))
                {
                    return;
                }
                if (!skinned.TryGetValue((int)nodeIndex, out List<SkinnedMeshRenderer> list))
                {
                    skinned[(int)nodeIndex] = list = new List<SkinnedMeshRenderer>();
                }
                list.Add(renderer);
            };
        }

        /// <summary>GameObject mà node được dựng thành, hoặc null.</summary>
        public GameObject GetNode(int index) => nodes.TryGetValue(index, out GameObject go) ? go : null;

        /// <summary>Lưới biến dạng của một node (node chứa cả lưới và xương).</summary>
        public SkinnedMeshRenderer[] GetSkinnedRenderers(int nodeIndex) =>
            skinned.TryGetValue(nodeIndex, out List<SkinnedMeshRenderer> list) ? list.ToArray() : Array.Empty<SkinnedMeshRenderer>();

        /// <summary>
        /// Thành phần của node, hoặc của một con trực tiếp không phải node glTF
        /// (đối tượng phụ mà GLTFast dựng kèm node).
        /// </summary>
        public T FindOnNode<T>(int nodeIndex) where T : Component
        {
            GameObject go = GetNode(nodeIndex);
            if (go == null)
            {
                return null;
            }
            if (go.TryGetComponent(out T component))
            {
                return component;
            }
            // Only direct children are searched. Children that are glTF nodes are skipped, so a
            // child node's component is never returned for its parent.
            foreach (Transform child in go.transform)
            {
                if (nodeObjects.Contains(child.gameObject))
                {
                    continue;
                }
                if (child.TryGetComponent(out component))
                {
                    return component;
                }
            }
            return null;
        }
    }
}
