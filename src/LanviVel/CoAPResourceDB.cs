/*
 * Builds a tree of CoAP resources from a comma-separated link list and answers filtered queries
 * over it. The constructor parses each entry's slash-separated path, creating intermediate path
 * nodes as needed, and attaches the last component as a resource leaf. The leaf's type comes from
 * the entry's if attribute or, without one, from the parent's path. Every public collection is a
 * lazy query that walks the whole tree again each time it is enumerated, children before their
 * parent, and keeps the nodes that pass a predicate.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Insight;

namespace LanviVel
{
    /// <summary>
    /// Holds the tree built once in the constructor. No other method shown adds or removes nodes.
    /// </summary>
    public class CoAPResourceDB
    {
        /// <summary>
        /// Tree root, given an empty name and path, no parent and the resource flag false. It is
        /// the starting point of every query and the parent of the first path level.
        /// </summary>
        private CoAPResourceNode _root;

        /// <summary>
        /// Yields every node flagged as a resource. The sibling properties below add a type check
        /// to the same test, so plain path nodes never appear in any of them.
        /// </summary>
        public IEnumerable<CoAPResource> Resources {
            get {
                Func<CoAPResourceNode, bool> p = (CoAPResourceNode res) => {
                    return res.IsResource;
                };
                foreach(CoAPResourceNode res in ResourceQuery(_root, p)) {
                    yield return res.Resource;
                }
            }
        }

        public IEnumerable<CoAPResource> Measurements {
            get {
                Func<CoAPResourceNode, bool> p = (CoAPResourceNode res) => {
                    return
                        res.IsResource &&
                        res.Resource.Type == CoAPResourceType.Measurement;
                };
                foreach (CoAPResourceNode res in ResourceQuery(_root, p)) {
                    yield return res.Resource;
                }
            }
        }

        public IEnumerable<CoAPResource> Faults {
            get {
                Func<CoAPResourceNode, bool> p = (CoAPResourceNode res) => {
                    return
                        res.IsResource &&
                        res.Resource.Type == CoAPResourceType.Fault;
                };
                foreach (CoAPResourceNode res in ResourceQuery(_root, p)) {
                    yield return res.Resource;
                }
            }
        }

        public IEnumerable<CoAPResource> Images {
            get {
                Func<CoAPResourceNode, bool> p = (CoAPResourceNode res) => {
                    return
                        res.IsResource &&
                        res.Resource.Type == CoAPResourceType.Image;
                };
                foreach (CoAPResourceNode res in ResourceQuery(_root, p)) {
                    yield return res.Resource;
                }
            }
        }

        public IEnumerable<CoAPResource> Settings {
            get {
                Func<CoAPResourceNode, bool> p = (CoAPResourceNode res) => {
                    return
                        res.IsResource &&
                        res.Resource.Type == CoAPResourceType.Setting;
                };
                foreach (CoAPResourceNode res in ResourceQuery(_root, p)) {
                    yield return res.Resource;
                }
            }
        }

        public IEnumerable<CoAPResource> Syss {
            get {
                Func<CoAPResourceNode, bool> p = (CoAPResourceNode res) => {
                    return
                        res.IsResource &&
                        res.Resource.Type == CoAPResourceType.Sys;
                };
                foreach (CoAPResourceNode res in ResourceQuery(_root, p)) {
                    yield return res.Resource;
                }
            }
        }

        public IEnumerable<CoAPResource> Miscs {
            get {
                Func<CoAPResourceNode, bool> p = (CoAPResourceNode res) => {
                    return
                        res.IsResource &&
                        res.Resource.Type == CoAPResourceType.Misc;
                };
                foreach (CoAPResourceNode res in ResourceQuery(_root, p)) {
                    yield return res.Resource;
                }
            }
        }

        /// <summary>
        /// Measurement resources whose name contains "device_therm". This is a plain substring
        /// test, so the text may appear anywhere in the name.
        /// </summary>
        public IEnumerable<CoAPResource> Thermistors {
            get {
                Func<CoAPResourceNode, bool> p = (CoAPResourceNode res) => {
                    return
                        res.IsResource &&
                        res.Resource.Type == CoAPResourceType.Measurement &&
                        res.Resource.Name.Contains("device_therm");
                };
                foreach (CoAPResourceNode res in ResourceQuery(_root, p)) {
                    yield return res.Resource;
                }
            }
        }

        /// <summary>
        /// Each comma-separated entry is handled on its own, starting again from the root. An entry
        /// that fails the pattern is logged and skipped, and the remaining entries are still
        /// processed.
        /// </summary>
        public CoAPResourceDB(string wkcore, GateDrive gd)
        {
            _root = new CoAPResourceNode("", "", null, false, null, CoAPResourceType.Path, gd);
            string[] split = wkcore.Split(',');

            // Matches an entry of the form </a/b/c> followed by optional ;if="x" attributes. Path
            // components may hold word characters, '-' and '.'. If several if attributes are
            // present, the group value is the last one captured.
            Regex re = new Regex(@"^<(?<paths>(/(\w|-|\.)+)+)>(;if=""(?<if>\w+)"")*");
            foreach(string str in split) {
                CoAPResourceNode parent = _root;
                Match m = re.Match(str);
                if (m.Success) {
                    if (m.Groups["paths"].Success) {
                        // Split string into components
                        string[] paths = m.Groups["paths"].Value.Split('/');
                        // For "</sensors/temp>;if=\"cap_param\"" the split gives "", "sensors" and
                        // "temp". The leading empty item comes from the first slash and is
                        // expected. "sensors" becomes or reuses a path node, and "temp" becomes a
                        // Measurement leaf.
                        for (int i = 0; i < paths.Length; i++) {
                            string path = paths[i];
                            // An empty component is expected only at index 0. Any other empty one
                            // is reported and then ignored, so the walk continues from the same
                            // parent.
                            if (path == "") {
                                if (i != 0) {
                                    Console.WriteLine($"Unexpected empty element in entry \"{ str }\"");
                                }
                            }
                            else if (i == paths.Length - 1) {
                                // A leaf whose name already exists under the parent is not added
                                // again. The duplicate is only reported.
                                if (!parent.ChildExists(path)) {
                                    // Last component => this is a resource

                                    // Determine the type of resource
                                    CoAPResourceType type;
                                    // Read the 'iface' string
                                    string iface = null;
                                    // An if value picks the type directly, and any unlisted value
                                    // becomes Misc. Without an if attribute, a parent path
                                    // starting with "/sys" gives Sys, one starting with
                                    // "/settings" gives Setting, and everything else is Misc.
                                    if (m.Groups["if"].Success) {
                                        iface = m.Groups["if"].Value;
                                        // Translate 'iface' into a CoAPResourceType
                                        switch(iface) {
                                            case "cap_param":
                                                type = CoAPResourceType.Measurement;
                                                break;
                                            case "cap_event":
                                                type = CoAPResourceType.Fault;
                                                break;
                                            case "image":
                                                type = CoAPResourceType.Image;
                                                break;
                                            default:
                                                Console.WriteLine($"Ignoring iface \"{iface}\"");
                                                type = CoAPResourceType.Misc;
                                                break;
                                        }
                                    }
                                    else if (parent.Resource.FullPath.StartsWith("/sys")) {
                                        type = CoAPResourceType.Sys;
                                    }
                                    else if (parent.Resource.FullPath.StartsWith("/settings")) {
                                        type = CoAPResourceType.Setting;
                                    }
                                    else {
                                        type = CoAPResourceType.Misc;
                                    }

                                    // The full path is the parent's path plus "/" and the
                                    // component. Under the root this gives "/sensors", and one
                                    // level down "/sensors/temp".
                                    CoAPResourceNode resource = new CoAPResourceNode(path, parent.Resource.FullPath + "/" + path, parent, true, iface, type, gd);
                                    parent.AddChild(resource);
                                }
                                else {
                                    Console.WriteLine($"Error! Parent already has child \"{ path }\"");
                                }
                            }
                            else {
                                // A missing intermediate node is created and becomes the new
                                // parent. An existing one is looked up by name and reused, so
                                // entries sharing a prefix share a subtree.
                                if (!parent.ChildExists(path)) {
                                    CoAPResourceNode newnode = new CoAPResourceNode(path, parent.Resource.FullPath + "/" + path, parent, false, null, CoAPResourceType.Path, gd);
                                    parent.AddChild(newnode);
                                    parent = newnode;
                                }
                                else {
                                    parent = parent.GetChild(path);
                                }
                            }
                        }
                    }
                }
                else {
                    Console.WriteLine($"MATCH FAILED ON \"{ str }\"!");
                }
            }
        }

        /// <summary>
        /// Recurses through all resources and yields those that satisfy the predicate.
        /// </summary>
        /// <param name="p">The predicate by which resources will be selected.</param>
        public IEnumerable<CoAPResource> ResourceQuery(Func<CoAPResourceNode, bool> p) {
            // Public form of the traversal that unwraps each matching node into its resource. The
            // predicate sees whole nodes, so callers can test the resource flag before touching
            // the resource.
            foreach(CoAPResourceNode res in ResourceQuery(_root, p)) {
                yield return res.Resource;
            }
        }

        /// <summary>
        /// Post-order recursion: all descendants of a node are yielded before the node itself. The
        /// starting node is tested too, but the root's resource flag is false, so a predicate that
        /// checks the flag excludes it.
        /// </summary>
        private IEnumerable<CoAPResourceNode> ResourceQuery(CoAPResourceNode root, Func<CoAPResourceNode, bool> p) {
            foreach (CoAPResourceNode res in root.Children) {
                foreach(CoAPResourceNode subres in ResourceQuery(res, p)) {
                    yield return subres;
                }
            }
            if (p(root))
                yield return root;
        }
    }
}
