using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;

namespace BrileRel.Sim.Staff;

/// <summary>
/// Hiring, poaching, resignation: the per-staff half of the wage system.
/// </summary>
internal static class StaffEmployment
{
    /// <summary>
    /// The length of a month in hours, against which promotion and
    /// raise requests are measured.
    /// </summary>
    internal const int Month = 1500;

    /// <summary>
    /// How long a raise request is held open before the hospital's
    /// policy answers it.
    /// </summary>
    internal const int QuittingDelay = 1500;

    /// <summary>
    /// The request count at which a member stops being one the manager
    /// must weigh up and is taken to have a reason to leave already.
    /// </summary>
    internal const int DefiniteQuitRequest = 6;

    /// <summary>
    /// Also sets the raise and bonus sizes through HappinessDenominator / 10, so changing it
    /// changes those too.
    /// </summary>
    private const int HappinessDenominator = 100;

    /// <summary>
    /// One tick of employment bookkeeping: a poached member going to
    /// their new hospital, tiredness, and the raise request's timer.
    /// (The once-a-month part is <see cref="OnEndMonth"/>.)
    /// </summary>
    internal static void Tick(Simulation simulation, Humanoid humanoid)
    {
        if (humanoid.IsLeavingForPoacher)
        {
            // A member in the middle of a treatment finishes it before
            // going.
            if (!IsBusyWithPatient(simulation, humanoid)) JoinPoacher(simulation, humanoid);
            // A leaving member gets no tiredness check and no countdown on a raise request.
            return;
        }

        Tiredness.CheckIfNeedRest(simulation, humanoid);
        CheckIfWaitedTooLongForRaise(simulation, humanoid);
    }

    /// <summary>
    /// <c>workerModify</c>: the member's word on the hospital.
    /// </summary>
    internal static void Modify(Simulation simulation, Humanoid humanoid)
    {
        EmploymentRules rules = simulation.Rules.Staff.Employment;
        int mood = PatientNeeds.Mood(humanoid);

        // Moods from Unhappy to Happy inclusive (50 to 75 by default) leave discontent unchanged.
        if (mood < rules.Unhappy)
        {
            // An unhappy member grows more discontented.
            humanoid.Discontent += 1;
        }
        else if (mood > rules.Happy)
        {
            // Discontent never goes negative.
            humanoid.Discontent = Math.Max(0, humanoid.Discontent - 1);
        }

        // Conditions short-circuit, so the random draw happens only when every earlier test
        // passes. Reordering them changes how often Random is consumed. Next(4) gives 0 to 3, so
        // the bar is 9000 to 13500 hours, drawn afresh on each call.
        if (humanoid.Discontent > rules.ResignMax
            && !humanoid.HasRaiseRequest
            && humanoid.Behaviour is not RestingBehaviour
            && !Cheats.SalaryRaiseDisabled(simulation, simulation.Hospitals[humanoid.Employer])
            && simulation.Hours - humanoid.HiredAt > (6 + simulation.Random.Next(4)) * (long)Month)
        {
            // No raise request in the first six to nine months.
            RequestRaise(simulation, humanoid);
        }
    }

    /// <summary>
    /// <c>staff_remuneration</c>: promotion and pay satisfaction. Once a
    /// month, on the wage-day.
    /// </summary>
    internal static void OnEndMonth(Simulation simulation)
    {
        StaffRules rules = simulation.Rules.Staff;
        EmploymentRules employment = rules.Employment;

        foreach (Entity entity in simulation.Entities)
        {
            if (entity is not Humanoid humanoid) continue;
            StaffProfile? profile = humanoid.Profile;
            if (profile is null || humanoid.IsFired || humanoid.IsDespawning) continue;
            // A member with no valid employer is skipped, neither promoted nor paid mood.
            if (humanoid.Employer < 0 || humanoid.Employer >= simulation.Hospitals.Count) continue;

            // Counted from HiredAt, which JoinPoacher resets, so a poached member starts the
            // promotion clock again.
            long hoursWorked = simulation.Hours - humanoid.HiredAt;

            // Else-if allows at most one step a month: a junior promoted now is weighed for
            // consultant no earlier than next month.
            if (profile.Class == StaffClass.Doctor)
            {
                // Six months to become a doctor, twelve for a consultant.
                if (profile.IsJunior
                    && profile.Skill > rules.DoctorThreshold
                    && hoursWorked >= employment.PromoDoc * (long)Month)
                {
                    profile.Promote();
                }
                else if (!profile.IsJunior
                         && !profile.IsConsultant
                         && profile.Skill > rules.ConsultantThreshold
                         && hoursWorked >= employment.PromoCon * (long)Month)
                {
                    profile.Promote();
                    Training.OnPromotedToConsultant(simulation, humanoid);
                }
            }

            // Every wage-day: an underpaid member loses mood, the rest
            // gain it.
            int change = profile.Wage < profile.FairWage(rules)
                ? employment.SalaryTooLow
                : employment.SalaryTooHigh;
            // Pay exactly equal to fair counts as not underpaid. By default -10 gives -0.1
            // happiness and 20 gives +0.2.
            ChangeMood(simulation, humanoid, change);
        }
    }

    private static void ChangeMood(Simulation simulation, Humanoid humanoid, int points)
    {
        Feelings.ChangeHappiness(
            simulation,
            humanoid,
            points / (decimal)HappinessDenominator);
    }

    /// <summary>
    /// <c>staff_hosp_answer</c> / <c>staff_ok_salary</c>: a refusal, an
    /// agreement, or a departure.
    /// </summary>
    internal static void AnswerRaise(Simulation simulation, Humanoid humanoid, bool grant)
    {
        if (!humanoid.HasRaiseRequest) return;

        // A DefiniteQuit request is never granted. It falls through to the poacher or to a
        // refusal.
        if (grant && humanoid.RaiseReason != RaiseReason.DefiniteQuit)
        {
            Agree(simulation, humanoid);
            return;
        }

        // A member with an offer from another hospital takes it up when
        // refused.
        if (humanoid.PoachedBy >= 0)
        {
            // PoachedBy is kept, because ClearRequest leaves it and JoinPoacher needs it to find
            // the new hospital.
            ClearRequest(humanoid);
            humanoid.IsLeavingForPoacher = true;
            return;
        }

        Refuse(simulation, humanoid);
    }

    /// <summary>
    /// Whether the request is for a single payment rather than a lasting
    /// rise in wage.
    /// </summary>
    internal static bool IsOneOffPayment(RaiseReason reason) =>
        reason is RaiseReason.TiredPayment or RaiseReason.Poached;

    private static void Agree(Simulation simulation, Humanoid humanoid)
    {
        StaffProfile profile = humanoid.Profile!;

        // Poached and TiredPayment are paid once. Underpaid, Payment and TiredRise change the
        // wage.
        if (IsOneOffPayment(humanoid.RaiseReason))
        {
            // The hospital pays out what was asked, once, and the member
            // carries on as they were.
            simulation.Hospitals[humanoid.Employer].Spend(
                simulation.Hours,
                humanoid.RaiseRequest,
                TransactionKind.Wages,
                profile.Class.ToString());
        }
        else
        {
            // A raise is permanent, capped at the maximum salary but
            // never lowering a wage already above it.
            int ceiling = simulation.Rules.MaxSalary;
            // With a ceiling of 1000, wage 900 and request 200 give 1000. Wage 1200 stays 1200,
            // since min(1400, 1200).
            profile.Wage = Math.Min(profile.Wage + humanoid.RaiseRequest, Math.Max(ceiling, profile.Wage));
        }

        ClearRequest(humanoid);
        // Agreeing cancels any outstanding poach offer, so matching it keeps the member.
        humanoid.PoachedBy = -1;
        humanoid.Discontent = 0;
        humanoid.Happiness = 1M;
    }

    private static void Refuse(Simulation simulation, Humanoid humanoid)
    {
        // RaiseRequestCount is left as it is, so each later refusal is likelier to lose the
        // member.
        ClearRequest(humanoid);

        // The more often a member has asked, the less likely they are to
        // stay on after a refusal.
        if (simulation.Random.Next(humanoid.RaiseRequestCount + 1) == 0)
        {
            // Staying has chance 1 / (count + 1): one in two after the first request, one in six
            // after the fifth.
            humanoid.Discontent = 0;
            return;
        }

        Quit(simulation, humanoid);
    }

    /// <summary>
    /// Neither PoachedBy nor RaiseRequestCount is touched. QuittingIn = -1 stops the countdown in
    /// CheckIfWaitedTooLongForRaise.
    /// </summary>
    private static void ClearRequest(Humanoid humanoid)
    {
        humanoid.RaiseRequest = 0;
        humanoid.RaiseReason = RaiseReason.None;
        humanoid.QuittingIn = -1;
    }

    /// <summary>
    /// Another hospital's offer to a member, carried as a raise request
    /// that the employer has a month to answer.
    /// Refused with <c>false</c> if the member is leaving anyway, already
    /// has a request or offer out, or is not discontented enough.
    /// </summary>
    internal static bool Poach(Simulation simulation, Humanoid humanoid, int player)
    {
        StaffProfile? profile = humanoid.Profile;
        if (profile is null
            || humanoid.IsFired
            || humanoid.IsDespawning
            || humanoid.Employer < 0
            || humanoid.Employer == player
            || player < 0
            || player >= simulation.Hospitals.Count
            || humanoid.HasRaiseRequest
            || humanoid.PoachedBy >= 0
            || humanoid.IsLeavingForPoacher)
        {
            // The bound on Employer is only that it is non-negative. A member cannot be poached by
            // their own employer.
            return false;
        }

        // Only a member with some discontent listens to an offer.
        if (humanoid.Discontent < simulation.Rules.Staff.Employment.ResignMax / 4) return false;

        // By default the bar is 150 / 4 = 37, by integer division.
        humanoid.PoachedBy = player;
        humanoid.RaiseReason = RaiseReason.Poached;

        // What the poach offers is carried as the raise request, so the
        // employer matching it is paid through the same answer path.
        humanoid.RaiseRequest = Math.Max(1, profile.Wage);
        // If the countdown expires without the policy granting, the member goes to the poacher
        // instead of quitting. A granted offer pays one month's wage once, since Poached is a
        // one-off payment.
        humanoid.QuittingIn = Month;
        return true;
    }

    /// <summary>
    /// Moves a poached member to the hospital that poached them and
    /// places them on one of its tiles. A poacher that is no longer
    /// valid cancels the move and the member stays.
    /// </summary>
    internal static void JoinPoacher(Simulation simulation, Humanoid humanoid)
    {
        int player = humanoid.PoachedBy;
        if (player < 0 || player >= simulation.Hospitals.Count)
        {
            // IsLeavingForPoacher is cleared, or Tick would retry the move every tick.
            humanoid.IsLeavingForPoacher = false;
            humanoid.PoachedBy = -1;
            return;
        }
        StaffProfile? profile = humanoid.Profile;
        if (profile is null)
        {
            humanoid.IsLeavingForPoacher = false;
            humanoid.PoachedBy = -1;
            return;
        }

        // Must run before Behaviour is replaced, because Detach chooses what to free from the old
        // behaviour's type.
        Detach(simulation, humanoid);
        humanoid.IsLeavingForPoacher = false;
        humanoid.PoachedBy = -1;
        ClearRequest(humanoid);
        humanoid.Discontent = 0;
        // Restarts both the promotion clock and the six-to-nine-month wait before a raise request.
        // RaiseRequestCount carries over.
        humanoid.HiredAt = simulation.Hours;
        humanoid.Employer = player;
        humanoid.HospitalPlayer = player;

        // The same class of staff, starting afresh.
        humanoid.Behaviour = StaffHiring.NewBehaviour(profile.Class);

        // When the poacher has no suitable tile, the member stays where they stand.
        if (PoacherTile(simulation, player) is { } tile)
        {
            humanoid.PlaceAt(tile);
        }
    }

    /// <summary>
    /// A tile of the poacher's building where a member may appear and
    /// stand: the first passable tile outside any room on a parcel the
    /// poacher owns.
    /// </summary>
    private static TilePosition? PoacherTile(Simulation simulation, int player)
    {
        LevelMap map = simulation.Map;
        for (int y = 0; y < map.Height; y++)
        {
            for (int x = 0; x < map.Width; x++)
            {
                MapTile tile = map[x, y];
                if (tile.Parcel == 0) continue;
                // Parcel owners are offset by one from the hospital index. Scanning row by row
                // from (0, 0) makes the chosen tile deterministic.
                if (map.GetParcelOwner(tile.Parcel) != player + 1) continue;
                if (tile.RoomId != 0) continue;
                if (!tile.Has(TileFlags.Passable)) continue;

                return new TilePosition(x, y);
            }
        }

        return null;
    }

    /// <summary>
    /// <c>staff_fire</c>: the hospital's part, which pays one month's wage
    /// in redundancy and then removes the member.
    /// </summary>
    internal static void Fire(Simulation simulation, Humanoid humanoid)
    {
        // Prevents a second redundancy payment. Quit's own guard would still let the Spend run
        // again.
        if (humanoid.IsFired) return;
        StaffProfile? profile = humanoid.Profile;
        if (profile is null || humanoid.Employer < 0 || humanoid.Employer >= simulation.Hospitals.Count)
        {
            return;
        }

        simulation.Hospitals[humanoid.Employer].Spend(
            simulation.Hours, profile.Wage,
            TransactionKind.Severance, profile.Class.ToString());

        Quit(simulation, humanoid);
    }

    /// <summary>
    /// <c>staff_resign</c>: the member resigns and leaves once free of any
    /// patient.
    /// </summary>
    internal static void Quit(Simulation simulation, Humanoid humanoid)
    {
        if (humanoid.IsFired) return;
        // Set even if the member is busy and does not leave yet, so a second Quit or Fire does
        // nothing.
        humanoid.IsFired = true;
        ClearRequest(humanoid);

        LeaveWhenFree(simulation, humanoid);
    }

    internal static void LeaveWhenFree(Simulation simulation, Humanoid humanoid)
    {
        if (IsBusyWithPatient(simulation, humanoid)) return;

        Leave(simulation, humanoid);
    }

    internal static bool IsBusyWithPatient(Simulation simulation, Humanoid humanoid)
    {
        // A doctor counts as busy only while the patient in their room is using a trolley.
        return humanoid.Behaviour switch
        {
            NurseBehaviour nurse => nurse.Phase == NursePhase.Treating,
            DoctorBehaviour doctor =>
                simulation.FindEntity(doctor.RoomId) is Room room
                && simulation.FindEntity(room.PatientId) is Humanoid
                {
                    Behaviour: PatientBehaviour { TrolleyUse: not null },
                },
            _ => false,
        };
    }

    /// <summary>
    /// <c>staff_check_quit</c>: once the request has waited
    /// <c>QuittingDelay</c>, the hospital's policy answers it -- the raise
    /// is granted if the policy allows, otherwise the member leaves, for
    /// the poaching hospital if there is one.
    /// </summary>
    private static bool CheckIfWaitedTooLongForRaise(Simulation simulation, Humanoid humanoid)
    {
        // A negative QuittingIn means no request is pending.
        if (humanoid.QuittingIn < 0) return false;

        humanoid.QuittingIn -= 1;
        // Starting from 1500, the request is answered on the 1501st tick, when the count reaches
        // -1. An imported 0 is answered on the next tick.
        if (humanoid.QuittingIn >= 0) return false;

        if (simulation.Hospitals[humanoid.Employer].Policies.GrantWageIncrease
            && humanoid.RaiseReason != RaiseReason.DefiniteQuit)
        {
            Agree(simulation, humanoid);
            return false;
        }

        // An offer outstanding from another hospital is answered by
        // going to it, not by being refused and left.
        if (humanoid.PoachedBy >= 0)
        {
            ClearRequest(humanoid);
            humanoid.IsLeavingForPoacher = true;
            return true;
        }

        Quit(simulation, humanoid);
        return true;
    }

    /// <summary>
    /// Restores a raise request from an old save: how many requests the
    /// member had made and how many hours are left to answer the latest.
    /// </summary>
    internal static void ImportRaiseRequest(Simulation simulation, Humanoid humanoid, int requests, long hoursLeft)
    {
        if (humanoid.Profile is null || humanoid.HasRaiseRequest) return;

        // The value is clamped to 1..6, then RequestRaise adds one back. So 0 imports as 1, and 9
        // imports as 6, a DefiniteQuit.
        humanoid.RaiseRequestCount = Math.Clamp(requests, 1, DefiniteQuitRequest) - 1;
        RequestRaise(simulation, humanoid);
        // Overrides the full QuittingDelay that RequestRaise just set. The cast to int is safe
        // after the clamp.
        humanoid.QuittingIn = (int)Math.Clamp(hoursLeft, 0, QuittingDelay);
    }

    /// <summary>
    /// <c>workerModify</c>'s last word on a discontented member: the
    /// request, which the manager answers either way.
    /// (<c>staff_hosp_make_request</c>.)
    /// </summary>
    private static void RequestRaise(Simulation simulation, Humanoid humanoid)
    {
        StaffProfile profile = humanoid.Profile!;
        SimRandom random = simulation.Random;

        // Counted before the check, so the sixth request is always DefiniteQuit.
        humanoid.RaiseRequestCount += 1;

        int fair = profile.FairWage(simulation.Rules.Staff);

        RaiseReason reason;
        int request;

        if (humanoid.RaiseRequestCount >= DefiniteQuitRequest)
        {
            reason = RaiseReason.DefiniteQuit;
            request = 0;
        }
        else if (profile.Wage < fair)
        {
            reason = RaiseReason.Underpaid;
            // Fair 500 and wage 400 give 100 + 500 / 10 = 150.
            request = (fair - profile.Wage) + fair / (HappinessDenominator / 10);
        }
        else if (humanoid.Fatigue * 1000M > simulation.Rules.Tiredness.VeryTired)
        {
            // Triangular(10, 30) is read as a percentage: wage 400 with a draw of 20 gives 80,
            // truncated.
            request = profile.Wage * random.Triangular(10, 30) / HappinessDenominator;
            reason = random.Next(4) == 0 ? RaiseReason.TiredRise : RaiseReason.TiredPayment;
        }
        else
        {
            request = profile.Wage * random.Triangular(10, 30) / HappinessDenominator;
            reason = RaiseReason.Payment;
        }

        // At or above the maximum salary this goes to zero or below, and the Math.Max below raises
        // it to 1.
        if (reason is RaiseReason.Underpaid or RaiseReason.Payment)
        {
            request = Math.Min(request, simulation.Rules.MaxSalary - profile.Wage);
        }

        humanoid.RaiseReason = reason;
        humanoid.RaiseRequest = reason == RaiseReason.DefiniteQuit ? 0 : Math.Max(1, request);
        humanoid.QuittingIn = QuittingDelay;
    }

    /// <summary>
    /// A bonus of a tenth of the wage, paid only if the hospital can
    /// afford it.
    /// </summary>
    internal static bool PayBonus(Simulation simulation, Humanoid humanoid)
    {
        StaffProfile profile = humanoid.Profile!;
        Hospital hospital = simulation.Hospitals[humanoid.Employer];

        int cost = profile.Wage / (HappinessDenominator / 10);
        // The balance must exceed the cost, so a hospital left with exactly the cost pays nothing.
        if (hospital.Balance <= cost) return false;

        Feelings.ChangeHappiness(simulation, humanoid, 0.5M);
        hospital.Spend(simulation.Hours, cost, TransactionKind.Wages, profile.Class.ToString());
        return true;
    }

    /// <summary>
    /// Raises the wage by a tenth, up to the maximum salary, and settles
    /// any outstanding request.
    /// </summary>
    internal static void IncreaseSalary(Simulation simulation, Humanoid humanoid)
    {
        StaffProfile profile = humanoid.Profile!;
        int ceiling = simulation.Rules.MaxSalary;
        // Wage 1000 becomes 1100. Below 10 the tenth truncates to zero, and a wage at or over the
        // ceiling is unchanged.
        if (profile.Wage < ceiling) profile.Wage = Math.Min(profile.Wage + profile.Wage / 10, ceiling);

        // Any request or offer outstanding is settled by the raise.
        ClearRequest(humanoid);
        humanoid.PoachedBy = -1;
        Feelings.ChangeHappiness(simulation, humanoid, 99M / 100M);
    }

    /// <summary>
    /// The departure itself: out through an arrival point, away, and then
    /// removed from the roster.
    /// </summary>
    private static void Leave(Simulation simulation, Humanoid humanoid)
    {
        Detach(simulation, humanoid);

        IReadOnlyList<TilePosition> points = simulation.Arrivals.SpawnPointsOf(simulation.Map);
        // With no arrival points, the member leaves from their own tile.
        TilePosition at = points.Count > 0 ? points[simulation.Random.Next(points.Count)] : humanoid.Tile;

        humanoid.Behaviour = new LeavingBehaviour(at);
    }

    /// <summary>
    /// Frees whatever the member holds before going: the room it chairs,
    /// the patient it is treating, the desk it works from.
    /// </summary>
    internal static void Detach(Simulation simulation, Humanoid humanoid)
    {
        switch (humanoid.Behaviour)
        {
            case DoctorBehaviour doctor:
                if (simulation.FindEntity(doctor.RoomId) is Room room
                    && simulation.FindEntity(room.PatientId) is Humanoid patient
                    && patient.Behaviour is PatientBehaviour { TrolleyUse: not null } patientBehaviour)
                {
                    // The patient's trolley use is aborted before the room is released, so no
                    // patient is left mid-treatment without a doctor.
                    patientBehaviour.AbortTrolleyUse(simulation, patient, humanoid);
                }

                LeaveRoom(simulation, humanoid, doctor.RoomId, doctor.Use?.OldTile);
                break;

            case NurseBehaviour nurse:
                nurse.AbortTreatment(simulation, humanoid);
                LeaveRoom(simulation, humanoid, nurse.RoomId);
                break;

            case ReceptionistBehaviour receptionist:
                // The desk is freed only where it still names this
                // member.
                if (simulation.FindEntity(receptionist.DeskId) is RoomObject desk
                    && desk.Desk is { } state)
                {
                    // A desk reassigned to someone else keeps its new holder.
                    if (state.ReceptionistId == humanoid.Id) state.ReceptionistId = 0;
                    if (state.ReservedForId == humanoid.Id) state.ReservedForId = 0;
                    if (humanoid.Tile == desk.Tile) humanoid.PlaceAt(ReceptionDesks.SecondaryUseTile(simulation, desk));
                }

                break;
        }

        humanoid.ClearActionAnimation();
        humanoid.IsHidden = false;
        humanoid.StopWalking();
    }

    private static void LeaveRoom(Simulation simulation, Humanoid humanoid, int roomId, TilePosition? standAt = null)
    {
        // The room is released only if it still names this member.
        if (simulation.FindEntity(roomId) is Room room && room.StaffId == humanoid.Id)
        {
            room.StaffId = 0;
            room.StaffPresent = false;
        }

        // The member is put back where they stood before using the
        // room's equipment.
        if (standAt is { } stand && stand != humanoid.Tile)
        {
            humanoid.PlaceAt(stand);
        }
    }
}
