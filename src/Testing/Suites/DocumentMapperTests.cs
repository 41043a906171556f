/*
 * Checks DocumentMapper against the document that owns the supplied object. Each test first asks
 * the object for its document with OnPingDocument and returns Skip when there is none. The
 * null-conditional call also routes a null object to that Skip. The lookup test ties back to
 * ComponentMapper by reading the object's instance GUID and searching the document for it.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Test suite for DocumentMapper - tests document methods
    /// </summary>
    public class DocumentMapperTests : SDKTestSuite
    {
        public override string MapperName => "DocumentMapper";

        [Test(Description = "Test GetFilePath method")]
        public TestResult TestGetFilePath(IGH_DocumentObject component)
        {
            // The ?. operator makes a null component yield a null document, so it reaches the Skip
            // branch instead of throwing.
            var document = component?.OnPingDocument();
            if (document == null)
            {
                return Skip("TestGetFilePath", "Component has no associated document");
            }

            string result = DocumentMapper.GetFilePath(document);
            return AssertNotNull(result, "TestGetFilePath", "File path should not be null (empty string is valid)");
        }

        [Test(Description = "Test GetAllObjects method")]
        public TestResult TestGetAllObjects(IGH_DocumentObject component)
        {
            var document = component?.OnPingDocument();
            if (document == null)
            {
                return Skip("TestGetAllObjects", "Component has no associated document");
            }

            var result = DocumentMapper.GetAllObjects(document);
            return AssertNotNull(result, "TestGetAllObjects", "Objects list should not be null");
        }

        [Test(Description = "Test GetSelectedObjects method")]
        public TestResult TestGetSelectedObjects(IGH_DocumentObject component)
        {
            var document = component?.OnPingDocument();
            if (document == null)
            {
                return Skip("TestGetSelectedObjects", "Component has no associated document");
            }

            var result = DocumentMapper.GetSelectedObjects(document);
            // The selection may be empty when nothing is selected; only a null list fails.
            return AssertNotNull(result, "TestGetSelectedObjects", "Selected objects list should not be null");
        }

        [Test(Description = "Test FindObject method")]
        public TestResult TestFindObject(IGH_DocumentObject component)
        {
            var document = component?.OnPingDocument();
            if (document == null)
            {
                return Skip("TestFindObject", "Component has no associated document");
            }

            // Try to find this component by its instance GUID
            Guid instanceGuid = ComponentMapper.GetInstanceGuid(component);
            var result = DocumentMapper.FindObject(document, instanceGuid);
            return AssertNotNull(result, "TestFindObject", "Should find the component by its instance GUID");
        }

        [Test(Description = "Test GetObjectCount method")]
        public TestResult TestGetObjectCount(IGH_DocumentObject component)
        {
            var document = component?.OnPingDocument();
            if (document == null)
            {
                return Skip("TestGetObjectCount", "Component has no associated document");
            }

            int result = DocumentMapper.GetObjectCount(document);
            // The document was found by pinging from this object, so it should hold at least that
            // one object; the assertion demands a count strictly greater than 0.
            return AssertGreaterThan(result, 0, "TestGetObjectCount", "Document should contain at least one object");
        }
    }
}
