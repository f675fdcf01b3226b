namespace BrileRel.Sim.Commands
{
    /// <summary>
    /// Every instruction that can be given into the simulation. Each one keeps its number for good.
    /// </summary>
    public enum CommandKind : ushort
    {
        /// <summary>A new humanoid appears in the hospital.</summary>
        SpawnHumanoid = 1,

        /// <summary>A humanoid starts walking towards a tile.</summary>
        WalkTo = 2,

        /// <summary>Build a room.</summary>
        BuildRoom = 3,

        /// <summary>Place an object.</summary>
        PlaceObject = 4,

        /// <summary>Pick an object up.</summary>
        PickUpObject = 5,

        /// <summary>Confirm a room being built.</summary>
        ConfirmRoom = 6,

        /// <summary>Cancel a room being built.</summary>
        CancelRoom = 7,

        /// <summary>Hire a member of staff.</summary>
        HireStaff = 8,

        /// <summary>A humanoid wanders about.</summary>
        Meander = 9,

        /// <summary>Mark a blueprint.</summary>
        MarkBlueprint = 10,

        /// <summary>Unmark a blueprint.</summary>
        UnmarkBlueprint = 11,

        /// <summary>Open the hospital.</summary>
        OpenHospital = 12,

        /// <summary>Take out a loan.</summary>
        Borrow = 13,

        /// <summary>Pay a loan back.</summary>
        Repay = 14,

        /// <summary>Buy a plot of land.</summary>
        PurchaseParcel = 15,

        /// <summary>Set the price of a treatment.</summary>
        SetTreatmentPrice = 16,

        /// <summary>Turn the radiators up or down.</summary>
        SetRadiatorHeat = 17,

        /// <summary>A cheat, one byte naming which.</summary>
        Cheat = 18,

        /// <summary>Set one of the policies.</summary>
        SetPolicy = 19,

        /// <summary>Let a member of staff go.</summary>
        FireStaff = 20,

        /// <summary>Answer a request for a raise.</summary>
        AnswerRaise = 21,

        /// <summary>Answer the VIP's question.</summary>
        AnswerVip = 22,

        /// <summary>Answer the emergency's question.</summary>
        AnswerEmergency = 23,

        /// <summary>Answer the epidemic's question.</summary>
        AnswerEpidemic = 24,

        /// <summary>Have a patient vaccinated.</summary>
        Vaccinate = 25,

        /// <summary>The decision made on a patient.</summary>
        AnswerPatient = 26,

        /// <summary>Shoot a rat.</summary>
        ShootRat = 27,

        /// <summary>Send a patient home.</summary>
        SendPatientHome = 28,

        /// <summary>Guess a patient's cure.</summary>
        GuessPatientCure = 29,

        /// <summary>Change the size of a queue.</summary>
        ChangeQueueSize = 30,

        /// <summary>Move someone within a queue.</summary>
        MoveInQueue = 31,

        /// <summary>Send a patient into a particular room.</summary>
        SendPatientToRoom = 32,

        /// <summary>Set the area a handyman looks after.</summary>
        SetHandymanParcel = 33,

        /// <summary>Move a member of staff.</summary>
        MoveStaff = 34,

        /// <summary>Move one research topic's funding up or down.</summary>
        AdjustResearch = 35,

        /// <summary>Put all the research on one topic.</summary>
        ConcentrateResearch = 36,

        /// <summary>Pay a bonus.</summary>
        PayBonus = 37,

        /// <summary>Put a member of staff's wage up.</summary>
        IncreaseSalary = 38,

        /// <summary>Edit an existing room.</summary>
        EditRoom = 39,

        /// <summary>Call a handyman.</summary>
        CallHandyman = 40,

        /// <summary>Replace a machine.</summary>
        ReplaceMachine = 41,

        /// <summary>Remove a destroyed room.</summary>
        RemoveDestroyedRoom = 42,

        /// <summary>Put a room back on the blueprint.</summary>
        ReturnToBlueprint = 43,

        /// <summary>Abandon rebuilding a room.</summary>
        AbandonRebuild = 44,

        /// <summary>Raise the priority of a handyman task.</summary>
        IncreaseHandymanPriority = 45,

        /// <summary>Watch the opening.</summary>
        HoldOpeningWatch = 46,

        /// <summary>Put a report away.</summary>
        CloseReport = 47,

        /// <summary>Send a patient to reception.</summary>
        SendPatientToReception = 48,

        /// <summary>Make a rat inside the view rectangle, for debugging.</summary>
        MakeDebugRat = 49,

        /// <summary>Bid for a plot of land.</summary>
        BidForParcel = 50,

        /// <summary>Hire a member of staff away from elsewhere.</summary>
        PoachStaff = 51,

        /// <summary>Refer a patient.</summary>
        ReferPatient = 52,

        /// <summary>Move an object in a corridor.</summary>
        MoveCorridorObject = 53,

        /// <summary>Sell an object in a corridor.</summary>
        SellCorridorObject = 54,

        /// <summary>Pick up an object in a corridor.</summary>
        PickUpCorridorObject = 55,

        /// <summary>Put a carried object down.</summary>
        PutDownCarriedObject = 56,

        /// <summary>Put a carried object back.</summary>
        PutBackCarriedObject = 57,

        /// <summary>Sell a carried object.</summary>
        SellCarriedObject = 58,

        /// <summary>Make a patient, for debugging.</summary>
        MakeDebugPatient = 59,

        /// <summary>Decline a wage offer.</summary>
        DeclineSalaryOffer = 60,

        /// <summary>Set a seat.</summary>
        SetSeat = 61,
    }
}
