/*
 * Backs the merge-people page. LoadAsync reads every person from the database in segments of 1000,
 * keeps those whose ids were requested, makes the first one found the target and loads all names
 * for suggestions and duplicate checks. A change of TargetPerson copies its name into
 * EditableName, and each EditableName change refreshes the suggestion list, the duplicate warning
 * and CanMerge. MergeAsync either merges all selected people into a person outside the selection
 * who already holds the chosen name, or renames the target and merges the others into it. It
 * reports success as a bool and turns any exception into false.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SyreTo.Core.DataBase;
using SyreTo.Core.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;


namespace SyreTo.Winui3.ViewModels
{
    public sealed partial class PeopleMergeViewModel : ObservableObject
    {
        private readonly DatabaseService _databaseService;
        /// <summary>
        /// Holds the ids as passed to LoadAsync, including ids not found in the database;
        /// MergeAsync works from this array rather than from PeopleToMerge.
        /// </summary>
        private int[] _peopleIds = Array.Empty<int>();

        // Henkilöt yhdistettäväksi
        public ObservableCollection<PersonModel> PeopleToMerge { get; } = new();

        // Breadcrumb-polku
        public ObservableCollection<string> BreadcrumbItems { get; } = new() { "People", "Merge People" };

        // Nimi-ehdotukset AutoSuggestBoxille
        public ObservableCollection<string> PersonNameSuggestions { get; } = new();

        private List<string> _allNames = new List<string>();
        /// <summary>
        /// Case-insensitive set over _allNames, so duplicate checks ignore letter case.
        /// </summary>
        private HashSet<string> _nameIndex = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        [ObservableProperty]
        private PersonModel targetPerson;

        [ObservableProperty]
        private string editableName = string.Empty;

        [ObservableProperty]
        private bool hasDuplicateName;

        [ObservableProperty]
        private string validationMessage = string.Empty;

        [ObservableProperty]
        private bool isSettingsPanelOpen = true;

        [ObservableProperty]
        private bool canMerge;

        [ObservableProperty]
        private int totalFacesToMerge;

        [ObservableProperty]
        private string mergeDescription = string.Empty;

        // Kasvojen kaikki kasvot yhdellä kokoelmalla (AllFaces)
        public IEnumerable<FaceModel> AllFaces => PeopleToMerge.SelectMany(p => p.Faces);

        public PeopleMergeViewModel(DatabaseService databaseService)
        {
            _databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
        }

        public async Task LoadAsync(int[] peopleIds)
        {
            if (peopleIds == null || peopleIds.Length < 2)
                throw new ArgumentException("At least 2 people are required for merging", nameof(peopleIds));

            _peopleIds = peopleIds;

            PeopleToMerge.Clear();
            // People are read in segments of 1000 until a shorter segment is returned. Requested
            // ids not found are left out of PeopleToMerge.
            var allEntities = (await _databaseService.GetPeopleSegmentAsync(0, 1000)).ToList();
            // With 2500 people, the reads at offsets 0, 1000 and 2000 return 1000, 1000 and 500
            // rows; with exactly 2000 people, a third read returns an empty segment and ends the
            // loop.
            for (var segment = allEntities; segment.Count == 1000; )
            {
                segment = (await _databaseService.GetPeopleSegmentAsync(allEntities.Count, 1000)).ToList();
                allEntities.AddRange(segment);
            }
            // Iterating the requested ids keeps PeopleToMerge in the caller's order, and that
            // order decides the default target.
            foreach (var id in peopleIds)
            {
                var entity = allEntities.FirstOrDefault(p => p.Id == id);
                if (entity != null)
                {
                    var model = PersonModel.FromEntity(entity);
                    PeopleToMerge.Add(model);
                }
            }

            if (PeopleToMerge.Count > 0)
            {
                // Setting TargetPerson runs OnTargetPersonChanged, which sets EditableName and,
                // through its hook, refreshes CanMerge; these hooks run before the names are
                // loaded, so suggestions and validation are repeated below.
                TargetPerson = PeopleToMerge[0];
                EditableName = TargetPerson.Name;
            }

            _allNames = await _databaseService.GetAllPersonNamesAsync();
            _nameIndex = new HashSet<string>(_allNames, StringComparer.OrdinalIgnoreCase);

            // These run again now that _allNames and _nameIndex hold the current names.
            UpdateMergeInfo();
            UpdateSuggestions(EditableName);
            ValidateDuplicate(EditableName);
        }

        private void UpdateMergeInfo()
        {
            // Adds up FaceCount per person, so people with 3 and 5 faces give 8.
            TotalFacesToMerge = PeopleToMerge.Sum(p => p.FaceCount);
            var names = string.Join(", ", PeopleToMerge.Select(p => $"'{p.Name}'"));
            MergeDescription = $"Merging {PeopleToMerge.Count} people ({names}) with {TotalFacesToMerge} total faces";
            // AllFaces is computed each time it is read, so bindings are told here to read it
            // again.
            OnPropertyChanged(nameof(AllFaces));
        }

        private void UpdateSuggestions(string query)
        {
            PersonNameSuggestions.Clear();
            // With an empty or blank query, the first 15 names are offered in the order the
            // database returned them.
            if (string.IsNullOrWhiteSpace(query))
            {
                foreach (var name in _allNames.Take(15))
                {
                    PersonNameSuggestions.Add(name);
                }
                return;
            }
            var trimmed = query.Trim();
            // Otherwise, up to 15 names that start with the trimmed query, ignoring case.
            foreach (var n in _allNames.Where(n => n.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase)).Take(15))
            {
                PersonNameSuggestions.Add(n);
            }
        }

        private void ValidateDuplicate(string candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                HasDuplicateName = false;
                ValidationMessage = string.Empty;
                return;
            }

            var trimmed = candidate.Trim();
            // A name counts as a duplicate only if some person holds it and none of the people
            // being merged does, so keeping one of their names never raises the warning.
            var isDup = _nameIndex.Contains(trimmed) &&
                        !PeopleToMerge.Any(person => string.Equals(person.Name, trimmed, StringComparison.OrdinalIgnoreCase));

            HasDuplicateName = isDup;
            ValidationMessage = isDup
                ? "This name already exists. Merging will combine with the existing person."
                : string.Empty;
        }

        private void UpdateCanMerge()
        {
            // The count check fails when fewer than two of the requested ids were found, even
            // though LoadAsync accepted the array.
            CanMerge = !string.IsNullOrWhiteSpace(EditableName) &&
                       TargetPerson != null &&
                       PeopleToMerge.Count >= 2;
        }

        /// <summary>
        /// Applies the same rule as ValidateDuplicate but only returns the answer, without changing
        /// the warning properties.
        /// </summary>
        public bool IsDuplicateName(string candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate)) return false;
            var trimmed = candidate.Trim();
            return _nameIndex.Contains(trimmed) &&
                   !PeopleToMerge.Any(person => string.Equals(person.Name, trimmed, StringComparison.OrdinalIgnoreCase));
        }

        public async Task<bool> MergeAsync()
        {
            if (!CanMerge || TargetPerson == null || string.IsNullOrWhiteSpace(EditableName))
                return false;

            try
            {
                var targetName = EditableName.Trim();
                var targetId = TargetPerson.Id;

                // Jos nimi on duplikaatti nykyisen listan ulkopuolella
                if (HasDuplicateName)
                {
                    // Searches people in segments of 1000 for the first one outside the requested
                    // ids whose name equals the chosen name, ignoring case.
                    var offset = 0;
                    var segment = (await _databaseService.GetPeopleSegmentAsync(offset, 1000)).ToList();
                    var existing = segment.FirstOrDefault(p
                        => string.Equals(p.Name, targetName, StringComparison.OrdinalIgnoreCase) && !_peopleIds.Contains(p.Id));
                    while (existing == null && segment.Count == 1000)
                    {
                        offset += 1000;
                        segment = (await _databaseService.GetPeopleSegmentAsync(offset, 1000)).ToList();
                        existing = segment.FirstOrDefault(p
                            => string.Equals(p.Name, targetName, StringComparison.OrdinalIgnoreCase) && !_peopleIds.Contains(p.Id));
                    }
                    if (existing != null)
                    {
                        // Every requested id, the target included, is merged into that person, and
                        // the target is not renamed.
                        return await _databaseService.MergePeopleOptimizedAsync(_peopleIds, existing.Id)
                                                     .ConfigureAwait(false);
                    }
                }

                // Reached when the name is not a duplicate or no outside match was found; the
                // target is renamed only if the name differs by more than letter case.
                if (!string.Equals(TargetPerson.Name, targetName, StringComparison.OrdinalIgnoreCase))
                {
                    await _databaseService.UpdatePersonNameAsync(targetId, targetName).ConfigureAwait(false);
                }

                // The target is left out of its own merge; if no other ids remain, nothing is
                // merged and true is returned.
                var toMerge = _peopleIds.Where(id => id != targetId).ToArray();
                return toMerge.Length == 0 || await _databaseService.MergePeopleOptimizedAsync(toMerge, targetId)
                                                                .ConfigureAwait(false);
            }
            catch
            {
                // Any exception from the lookup, rename or merge is reported as false.
                return false;
            }
        }

        public void SetTargetPerson(PersonModel person)
        {
            // A person not contained in PeopleToMerge is ignored and leaves the target unchanged.
            if (PeopleToMerge.Contains(person))
                TargetPerson = person;
        }

        partial void OnTargetPersonChanged(PersonModel value)
        {
            // A null target leaves EditableName as it was but still refreshes CanMerge, which then
            // becomes false.
            if (value != null)
                EditableName = value.Name;

            UpdateCanMerge();
        }

        partial void OnEditableNameChanged(string value)
        {
            UpdateSuggestions(value);
            ValidateDuplicate(value);
            UpdateCanMerge();
        }
    }
}
