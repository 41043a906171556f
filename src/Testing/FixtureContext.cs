using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.Testing
{
    /// <summary>
    /// Run-time context exposing a loaded fixture document plus lookup helpers to scenarios.
    /// </summary>
    public class FixtureContext
    {
        /// <summary>
        /// Fixture membership is decided only by instance GUID. A listed GUID whose object is no
        /// longer in the document simply matches nothing.
        /// </summary>
        private readonly HashSet<Guid> _fixtureGuids;

        public GH_Document Document { get; }
        public string FixtureName { get; }

        public FixtureContext(GH_Document document, string fixtureName, IEnumerable<Guid> fixtureGuids)
        {
            Document = document ?? throw new ArgumentNullException(nameof(document));
            FixtureName = fixtureName ?? string.Empty;
            // Copied into a set, so later changes to the caller's sequence have no effect and
            // duplicate GUIDs collapse. A null sequence gives an empty fixture, not an exception.
            _fixtureGuids = new HashSet<Guid>(fixtureGuids ?? Enumerable.Empty<Guid>());
        }

        public IReadOnlyCollection<Guid> FixtureGuids => _fixtureGuids;

        /// <summary>All components in the document belonging to this fixture.</summary>
        public List<IGH_DocumentObject> AllFixtureObjects => EnumerateFixtureObjects().ToList();

        /// <summary>Find a group authored as part of the fixture by nickname.</summary>
        public GH_Group FindGroupByNickname(string nickname)
        {
            if (string.IsNullOrEmpty(nickname)) return null;
            // Returns the first match in document order, compared case-insensitively. Another
            // group with the same nickname is ignored.
            return EnumerateFixtureObjects()
                .OfType<GH_Group>()
                .FirstOrDefault(g => string.Equals(g.NickName, nickname, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Find a component within the fixture by nickname.
        /// Throws InvalidOperationException if no component carries that nickname.
        /// </summary>
        public IGH_DocumentObject FindByNickname(string nickname)
        {
            var match = FindByNicknameOrNull(nickname);
            if (match == null)
            {
                throw new InvalidOperationException(
                    $"Fixture '{FixtureName}' has no component with nickname '{nickname}'. " +
                    $"Check the fixture or the scenario lookup.");
            }
            return match;
        }

        public IGH_DocumentObject FindByNicknameOrNull(string nickname)
        {
            if (string.IsNullOrEmpty(nickname)) return null;
            // Names come from ComponentMapper, so objects it gives no nickname can only match
            // through that value.
            return EnumerateFixtureObjects().FirstOrDefault(o =>
                string.Equals(ComponentMapper.GetNickName(o), nickname, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>First component within the fixture matching the given type name (case-insensitive).</summary>
        public IGH_DocumentObject FindByName(string typeName)
        {
            var match = FindByNameOrNull(typeName);
            if (match == null)
            {
                throw new InvalidOperationException(
                    $"Fixture '{FixtureName}' has no component named '{typeName}'.");
            }
            return match;
        }

        public IGH_DocumentObject FindByNameOrNull(string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) return null;
            return EnumerateFixtureObjects().FirstOrDefault(o =>
                string.Equals(ComponentMapper.GetName(o), typeName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>All components within the fixture matching the given type name.</summary>
        public List<IGH_DocumentObject> FindAllByName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) return new List<IGH_DocumentObject>();
            return EnumerateFixtureObjects()
                .Where(o => string.Equals(ComponentMapper.GetName(o), typeName, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Find a component within the fixture by both nickname and type name.
        /// Throws InvalidOperationException when no match is found.
        /// </summary>
        public IGH_DocumentObject FindByNicknameAndName(string nickname, string typeName)
        {
            // No empty check here. A null nickname and null type name would match an object for
            // which ComponentMapper returns null for both.
            var match = EnumerateFixtureObjects().FirstOrDefault(o =>
                string.Equals(ComponentMapper.GetNickName(o), nickname, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(ComponentMapper.GetName(o), typeName, StringComparison.OrdinalIgnoreCase));

            if (match == null)
            {
                throw new InvalidOperationException(
                    $"Fixture '{FixtureName}' has no '{typeName}' nicknamed '{nickname}'.");
            }
            return match;
        }

        private IEnumerable<IGH_DocumentObject> EnumerateFixtureObjects()
        {
            // Re-reads Document.Objects on every call, so objects removed from the canvas drop out
            // of all lookups.
            return Document.Objects.Where(o =>
                o != null && _fixtureGuids.Contains(o.InstanceGuid));
        }
    }
}
