using System;
using System.Linq;
using BrileRel.Client.Input;
using BrileRel.Formats;
using BrileRel.Content;
using BrileRel.Content.Levels;
using BrileRel.Sim;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Diseases;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Staff;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using BrileRel.Client.Ui;
using BrileRel.Client.Ui.Windows;
using BrileRel.Content.Languages;

namespace BrileRel.Client.Maps;

internal sealed partial class MapViewScreen : IScreen, IDisposable, IWindowHost
{
    // a disease name through the loaded text; falls back to the id itself
    // for an expansion disease the stock text does not cover.
    private string DiseaseNameOrId(string diseaseId) =>
        _texts?.DiseaseName(diseaseId) ?? diseaseId;

    // the line above the message buffer for the player's patients: how many
    // wait, and what the one being asked about joined. empty when no patient
    // is being asked about.
    private string PatientStatus(Simulation simulation, int player)
    {
        // the first in the line, the one the prompt speaks of and the key
        // answers
        if (FirstQuestion(simulation, player) is not { Behaviour: PatientBehaviour asking })
            return string.Empty;

        // how many of this player's patients wait for the one question
        int waiting = simulation.Entities.Count(entity =>
            entity is Humanoid { Behaviour: PatientBehaviour { Question:
                not PatientQuestion.None } } humanoid
            && humanoid.HospitalPlayer == player);

        // The count takes every patient of this player with any open question, so it can include
        // patients waiting on the other kind of question. Only a diagnosis question gets the
        // diagnosis line; any other question gets the treatment line. Only the diagnosis line
        // shows progress, printed as DiagnosisProgress / 10 before the % sign.
        return asking.Question != PatientQuestion.NoDiagnosisRoom
            ? UiText.Format("brilerel.status.status_asking_treatment", "   %1% ASKING: no room to treat %2% (K wait, Shift+K send home)", waiting, DiseaseNameOrId(asking.DiseaseId))
            : UiText.Format("brilerel.status.status_asking_diagnosis", "   %1% ASKING: no diagnosis room for %2% (%3% %) (K wait, Shift+K send home, Ctrl+K guess cure)", waiting, DiseaseNameOrId(asking.DiseaseId), asking.DiagnosisProgress / 10);
    }

    // the line for a VIP waiting for an answer; empty when none waits.
    private string VipInvitationStatus(Hospital hospital)
    {
        // With no invitation pending there is no name to show, so the line stays empty.
        if (!hospital.Vips.IsInvitationPending)
            return string.Empty;

        // Without loaded text, or with no entry for the name, the raw value stands in. The
        // invariant culture keeps that text the same whatever the machine's locale.
        return UiText.Format("brilerel.status.status_vip", "   VIP %1% asks to visit (V invite, Shift+V refuse)", _texts?.VipName(hospital.Vips.InvitedName) ?? hospital.Vips.InvitedName.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    // the outstanding loan; empty with no loan to repay
    internal static string LoanStatus(Hospital hospital) =>
        hospital.Loan <= 0 ? string.Empty :
        UiText.Format("brilerel.status.status_loan", "   loan %1%", MoneyText.Format(hospital.Loan));

    // the verdict once the level is decided: won, or lost with the criterion
    // of the goal that lost it; empty while the level still runs
    internal static string OutcomeStatus(Hospital hospital) => hospital.Outcome switch
    {
        EndOutcome.Won =>
            UiText.Get("brilerel.status.status_level_won", "   LEVEL WON"),
        EndOutcome.Lost =>
            UiText.Format("brilerel.status.status_level_lost", "   LEVEL LOST (%1%)", hospital.LostTo?.Criterion),
        _ => string.Empty
    };

    private enum CampaignMovies
    {
        /// <summary>
        /// None is 0, so a field of this type that is never set reads as None.
        /// </summary>
        None = 0,
        Original = 1,
        Custom = 2,
    }

}
