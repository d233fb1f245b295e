/*
 * Calls ServiceInstance.SatisfiesDependency directly, without a manager process. A match needs the
 * same name, compared case-sensitively, and a version in the dependency's range. When OnSameNode
 * is set it also needs the instance's node to equal the node passed last.
 */
using NationalInstruments.Skyline.ServiceManager.DataObjects;
using Xunit;

namespace NationalInstruments.Skyline.ServiceManager.Tests
{
   public class DependencyTests
   {
      [Fact]
      public void DependencyNeedsTheExactNameAVersionInRangeAndTheSameNodeOnlyWhenAsked()
      {
         var instance = new ServiceInstance { Name = "Base", Version = "1.4.0", NodeName = "a" };

         // Caret range ^1.2.0 accepts 1.4.0: same major version and not below 1.2.0.
         Assert.True(ServiceInstance.SatisfiesDependency(instance, new Dependency { Name = "Base", Version = "^1.2.0" }, "b"));
         Assert.False(ServiceInstance.SatisfiesDependency(instance, new Dependency { Name = "base", Version = "^1.2.0" }, "b"));
         Assert.False(ServiceInstance.SatisfiesDependency(instance, new Dependency { Name = "Base", Version = ">=1.5.0" }, "b"));
         Assert.False(ServiceInstance.SatisfiesDependency(instance, new Dependency { Name = "Base", Version = "^1.2.0", OnSameNode = true }, "b"));
         Assert.True(ServiceInstance.SatisfiesDependency(instance, new Dependency { Name = "Base", Version = "^1.2.0", OnSameNode = true }, "a"));
      }
   }
}
