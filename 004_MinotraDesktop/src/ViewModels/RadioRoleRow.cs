using System;
using System.Collections.Generic;
using System.Linq;
using Minotra.Desktop.Services;

namespace Minotra.Desktop.ViewModels;

/// <summary>
/// One row of the coach's staff: a role, whether it speaks in each of the three timing
/// windows (practice / qualifying / race), and the voice it speaks in. Every change is
/// reported to the owner through the callback given at construction.
/// </summary>
public sealed class RadioRoleRow : ObservableObject
{
    /// <summary>
    /// A role's voice choice — always present, always first.
    /// </summary>
    public static readonly VoiceOption MainVoice = new(string.Empty, Strings.Staff_MainVoiceWhy, string.Empty);

    private readonly Action<RadioRoleRow> changed;
    private bool inPractice;
    private bool inQualifying;
    private bool inRace;
    /// <summary>
    /// Until LoadVoices runs, the list holds only the main voice, so the choice always has
    /// something to show.
    /// </summary>
    private IReadOnlyList<VoiceOption> voices = [MainVoice];
    private VoiceOption voice = MainVoice;

    public RadioRoleRow(RadioRole role, bool practice, bool qualifying, bool race,
        Action<RadioRoleRow> changed)
    {
        Role = role;
        inPractice = practice;
        inQualifying = qualifying;
        inRace = race;
        this.changed = changed;
    }

    public RadioRole Role { get; }

    public string Name => RadioRoles.Name(Role);

    /// <summary>What the role covers — always. The toggles decide *when*; this is what it *is*.</summary>
    public string Description => Role switch
    {
        RadioRole.Engineer => Strings.CoachRole_EngineerWhy,
        RadioRole.Coach => Strings.CoachRole_CoachWhy,
        RadioRole.Strategist => Strings.CoachRole_StrategistWhy,
        RadioRole.Spotter => Strings.CoachRole_SpotterWhy,
        _ => string.Empty,
    };

    public bool InPractice
    {
        get => inPractice;
        // The owner hears only of real changes, because Set returns false for an unchanged value.
        // The other two toggles work the same way.
        set { if (Set(ref inPractice, value)) changed(this); }
    }

    public bool InQualifying
    {
        get => inQualifying;
        set { if (Set(ref inQualifying, value)) changed(this); }
    }

    public bool InRace
    {
        get => inRace;
        set { if (Set(ref inRace, value)) changed(this); }
    }

    // --- voices -------------------------------------------------------------

    /// <summary>What the choice is drawn from: the main voice first, then the loaded catalog.</summary>
    public IReadOnlyList<VoiceOption> Voices
    {
        get => voices;
        private set => Set(ref voices, value);
    }

    /// <summary>
    /// The voice this role speaks in. A null choice is ignored.
    /// </summary>
    public VoiceOption SelectedVoice
    {
        get => voice;
        // Assigning the current voice again does not call the owner either.
        set { if (value is not null && Set(ref voice, value)) changed(this); }
    }

    /// <summary>
    /// Gives the role its choices: <paramref name="catalog"/>, with the main voice first.
    /// <paramref name="savedId"/> is the role's voice as last saved — it wins when it is still
    /// there, otherwise the main voice.
    /// </summary>
    public void LoadVoices(IReadOnlyList<VoiceOption> catalog, string savedId)
    {
        // The main voice goes ahead of the catalog, so on a duplicate id the lookup below finds it
        // first.
        Voices = [MainVoice, .. catalog];
        // Writes the field rather than SelectedVoice, so loading never calls the owner back as a
        // user's choice would; the Raise below then updates the view. An id not found in the list
        // falls back to the main voice.
        voice = Voices.FirstOrDefault(v => v.Id == savedId) ?? MainVoice;
        Raise(nameof(SelectedVoice));
    }
}
