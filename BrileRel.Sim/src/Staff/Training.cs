/*
 * Runs training-room lessons, where a teacher's skill and specialisms pass to the doctors studying
 * in the same room. The gains shrink as the class grows and as more students are taught
 * specialisms. Value picks the per-object amount a caller passes to Lesson. OnPromotedToConsultant
 * removes a newly made consultant from the class, since Students only counts non-consultants.
 */
using BrileRel.Sim.Entities;
using BrileRel.Sim.People;

namespace BrileRel.Sim.Staff;

internal static class Training
{
    internal const string RoomType = "training";
    internal const string Projector = "projector";
    internal const string Skeleton = "skeleton";
    internal const string Bookcase = "bookcase";

    /// <summary>Chance out of ten.</summary>
    internal const int AidChanceInTen = 1;

    /// <summary>
    /// Any object type other than skeleton or bookcase falls through to the projector value.
    /// </summary>
    internal static int Value(TrainingRules rules, string objectType) => objectType switch
    {
        Skeleton => rules.SkeletonValue,
        Bookcase => rules.BookcaseValue,
        _ => rules.ProjectorValue,
    };

    /// <summary>
    /// A lesson: students less skilled than a random roll under the teacher's skill gain
    /// skill and the teacher's specialisms they lack.
    /// </summary>
    internal static void Lesson(Simulation simulation, Room room, Humanoid teacher, int value)
    {
        // A teacher with no profile or no skill teaches nothing, because the skill is the upper
        // bound of the random roll below.
        if (teacher.Profile is not { Skill: > 0 } profile)
        {
            return;
        }

        // Collected once so the count and the loop see the same students.
        List<StaffProfile> students = [.. Students(simulation, room)];

        if (students.Count == 0)
        {
            return;
        }

        TrainingRules rules = simulation.Rules.Staff.Training;
        // One extra share per full group of four students: 3 students give 1, and 4 to 7 give 2.
        int divisor = students.Count / 4 + 1;
        // One roll for the whole lesson, from 0 up to one below the teacher's skill.
        int roll = simulation.Random.Next(profile.Skill);
        int harder = 1;

        // Each student who is taught a specialism makes the lesson slower from then on.
        foreach (StaffProfile student in students)
        {
            List<Specialism> taught = [.. Taught(student, profile)];

            if (taught.Count > 0)
            {
                // This is raised before the student's own gain, so a student taught a specialism
                // already learns at the reduced rate. Students who fail the roll still raise it.
                harder++;
            }

            if (student.Skill < roll)
            {
                // Example: 5 students give a divisor of 2. After two specialism learners, harder
                // is 3, so the factor is 6 and the skill gain is Rate / 6, never below 1.
                int factor = divisor * harder;

                student.TrainSkill(Math.Max(1, rules.Rate / factor));

                foreach (Specialism specialism in taught)
                {
                    student.TrainSpecialism(
                        specialism,
                        Math.Max(1, value / factor),
                        rules.Threshold(specialism));
                }
            }
        }
    }

    private static IEnumerable<StaffProfile> Students(Simulation simulation, Room room)
    {
        foreach (Entity entity in simulation.Entities)
        {
            if (entity is Humanoid { Behaviour: DoctorBehaviour { Phase: DoctorPhase.Studying } doctor } student)
            {
                StaffProfile? profile = student.Profile;

                // Only employed doctors studying in this very room count, and never consultants or
                // anyone despawning.
                if (profile is not null && !profile.IsConsultant && !student.IsDespawning &&
                    doctor.RoomId == room.Id && student.Employer >= 0)
                {
                    yield return profile;
                }
            }
        }
    }

    private static IEnumerable<Specialism> Taught(StaffProfile student, StaffProfile teacher)
    {
        // Specialisms the teacher has and the student lacks, always checked in this order.
        foreach (Specialism specialism in new[] { Specialism.Surgeon, Specialism.Psychiatrist, Specialism.Researcher })
        {
            if (teacher.Has(specialism) && !student.Has(specialism))
            {
                yield return specialism;
            }
        }
    }

    /// <summary>
    /// A doctor promoted to consultant while studying in a training room leaves the class
    /// and is settled as idle staff.
    /// </summary>
    internal static void OnPromotedToConsultant(Simulation simulation, Humanoid humanoid)
    {
        if (humanoid.Behaviour is not DoctorBehaviour behaviour)
        {
            return;
        }

        // The room's own teacher stays where they are.
        if (simulation.FindEntity(behaviour.RoomId) is not Room room || room.RoomType != RoomType ||
            room.StaffId == humanoid.Id)
        {
            return;
        }

        // The doctor is detached from the room before being given a fresh behaviour for their
        // class and settled as idle staff.
        StaffEmployment.Detach(simulation, humanoid);
        humanoid.Behaviour = StaffHiring.NewBehaviour(humanoid.Profile!.Class);
        RoomVisits.SettleIdleStaff(simulation, humanoid, placed: false);
    }
}
