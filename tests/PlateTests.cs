/*
 * Checks plate templates, plate adapters, the links between them, k-factors and curves on a fresh
 * standard folder. That folder starts with three templates, adapters 1 and 2, and two read-only
 * k-factors. Each test changes data, reopens the folder to read it back from disk, and checks that
 * read-only factory entries are not replaced, removed or edited.
 */
using System;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.FileStorage;
using Xunit;

namespace Brimerel.MIP.Platform.FileStorage.Tests
{
    public class PlateTests
    {
        [Fact]
        public void PlateTemplatesAndAdaptersAreStoredWithTheirLinks()
        {
            Repository repository = Storage.Open();
            Assert.Equal(3, repository.PlateTemplates.Count());
            Assert.Equal(new[] { 1, 2 }, repository.PlateAdapters.Select(a => a.Number).OrderBy(n => n));
            // The fallback template is linked to both adapters, and adapter 1 has a tray height of
            // 12.5.
            Assert.Equal(2, repository.GetPlateTemplate(Storage.FallbackPlateTemplateId).PlateAdapters.Count);
            Assert.Equal(12.5m, repository.GetTrayZHight(1));
            PlateAdapter adapter = repository.PlateAdapters.Single(a => a.Number == 1);

            // The read-only fallback template gets a new id and is made editable before it can be
            // added as a template of its own.
            PlateTemplate own = repository.GetPlateTemplate(Storage.FallbackPlateTemplateId);
            own.Id = Guid.NewGuid();
            own.ReadOnly = false;
            Assert.True(repository.AddPlateTemplate(own));
            own.Name = "Own plate";
            own.WellVolume = 200m;
            repository.UpdatePlateTemplate(own);
            // The links are replaced, not extended: adapter 1 is expected to list only the new
            // template afterwards.
            repository.UpdateAdapterPlateTemplateLinks(adapter.Id, new[] { own.Id });
            Assert.Equal(new[] { own.Id }, repository.GetPlateAdapter(adapter.Id).PlateTemplates.Select(t => t.Id));

            repository = Storage.Reopen(repository);
            PlateTemplate stored = repository.GetPlateTemplates(new[] { own.Id }).Single();
            Assert.Equal("Own plate", stored.Name);
            Assert.Equal(200m, stored.WellVolume);
            // The link is visible from the template's side as well.
            Assert.Equal(new[] { adapter.Id }, stored.PlateAdapters.Select(a => a.Id));

            // Removing the template is expected to drop its adapter link too, both in memory and
            // after a reopen.
            Assert.True(repository.RemovePlateTemplate(own.Id));
            Assert.Null(repository.GetPlateTemplate(own.Id));
            Assert.Empty(repository.GetPlateAdapter(adapter.Id).PlateTemplates);
            repository = Storage.Reopen(repository);
            Assert.Empty(repository.GetPlateAdapter(adapter.Id).PlateTemplates);
            repository.Dispose();
        }

        [Fact]
        public void ReadOnlyTemplatesAreNotReplacedOrRemovedAndOnlyTheirFavoriteFlagChanges()
        {
            Repository repository = Storage.Open();
            PlateTemplate factory = repository.GetPlateTemplate(Storage.FallbackPlateTemplateId);
            factory.Name = "Changed";
            factory.IsFavorite = true;

            // A read-only template can neither be added again under its id nor removed.
            // UpdatePlateTemplate keeps its name and takes only IsFavorite.
            Assert.False(repository.AddPlateTemplate(factory));
            Assert.False(repository.RemovePlateTemplate(factory.Id));
            repository.UpdatePlateTemplate(factory);
            PlateTemplate stored = repository.GetPlateTemplate(factory.Id);
            Assert.Equal("96-well plate", stored.Name);
            Assert.True(stored.IsFavorite);
            // An adapter number that is not stored throws instead of giving a height.
            Assert.Throws<ArgumentOutOfRangeException>(() => repository.GetTrayZHight(99));
            repository.Dispose();
        }

        [Fact]
        public void KFactorsAreAddedUpdatedAndRemoved()
        {
            Repository repository = Storage.Open();
            Assert.Equal(2, repository.KFactors.Count(k => k.ReadOnly));
            // The caller's ReadOnly value is expected to be dropped, so the added k-factor is
            // stored as editable.
            KFactor kFactor = new KFactor { Id = Guid.NewGuid(), ReadOnly = true };

            repository.AddKFactor(kFactor);
            Assert.False(repository.GetKFactor(kFactor.Id).ReadOnly);
            // After the reopen there are three k-factors: the two factory ones and this one.
            Assert.True(repository.UpdateKFactor(new KFactor { Id = kFactor.Id }));
            repository = Storage.Reopen(repository);
            Assert.Equal(3, repository.KFactors.Count());

            // RemoveKFactor returns nothing here; the reopen shows the removal.
            repository.RemoveKFactor(kFactor.Id);
            repository = Storage.Reopen(repository);
            Assert.Null(repository.GetKFactor(kFactor.Id));
            repository.Dispose();
        }

        [Fact]
        public void FactoryKFactorsStayReadOnly()
        {
            Repository repository = Storage.Open();
            KFactor factory = repository.KFactors.First();

            // Adding a k-factor under a factory id leaves the factory entry in place. Updating it
            // returns false, and it stays read-only.
            repository.AddKFactor(new KFactor { Id = factory.Id });
            Assert.False(repository.UpdateKFactor(new KFactor { Id = factory.Id }));
            Assert.True(repository.GetKFactor(factory.Id).ReadOnly);
            repository.Dispose();
        }

        [Fact]
        public void CurvesAreAddedFoundAndRemoved()
        {
            Repository repository = Storage.Open();
            Curve curve = new Curve { Id = Guid.NewGuid() };
            repository.AddCurve(curve);
            // A second curve, so that the predicate lookup and the count after removal can tell
            // the two apart.
            repository.AddCurve(new Curve { Id = Guid.NewGuid() });
            repository = Storage.Reopen(repository);

            Assert.NotNull(repository.GetCurve(curve.Id));
            Assert.Equal(curve.Id, repository.GetCurves(c => c.Id == curve.Id).Single().Id);
            repository.RemoveCurve(curve.Id);
            repository = Storage.Reopen(repository);
            Assert.Null(repository.GetCurve(curve.Id));
            Assert.Single(repository.GetCurves(c => true));
            repository.Dispose();
        }
    }
}
