namespace Broadside
{
    /// <summary>
    /// A run along a ladder's rail where it stops being held, with what bounds
    /// it there (<see cref="KwLadderBelow.Of"/>).
    /// </summary>
    public readonly struct KwLadderBound
    {
        /// <summary>The name said for the side of the hull.</summary>
        public const string HullSide = "hull side";

        /// <summary>The name said for a corner.</summary>
        public const string Corner = "corner";

        /// <summary>The name said where the deck ends under the rail.</summary>
        public const string DeckEnd = "deck end";

        /// <summary>The name said for anything in the way that has no plain
        /// name of its own.</summary>
        public const string Obstacle = "obstacle";

        public KwLadderBound(float from, float to, KwLadderBoundKind kind, string name)
        {
            From = from;
            To = to;
            Kind = kind;
            Name = name;
        }

        /// <summary>Where the run starts along the rail, in metres.</summary>
        public float From { get; }

        /// <summary>Where the run ends along the rail, in metres.</summary>
        public float To { get; }

        /// <summary>What kind of bound it is.</summary>
        public KwLadderBoundKind Kind { get; }

        /// <summary>What bounds the run: a piece's name, or one of the fixed
        /// names above.</summary>
        public string Name { get; }

        /// <summary>The word for a kind of bound.</summary>
        public static string Word(KwLadderBoundKind kind)
        {
            // Kinds without a word of their own are called an obstacle.
            switch (kind)
            {
                case KwLadderBoundKind.Doorway:
                    return "doorway";
                case KwLadderBoundKind.Window:
                    return "window";
                case KwLadderBoundKind.Ladder:
                    return "ladder";
                case KwLadderBoundKind.NoFloor:
                    return DeckEnd;
            }
            return Obstacle;
        }

        /// <summary>The bound's name and its run along the rail.</summary>
        public override string ToString()
        {
            return $"{Name} {From:0.00}..{To:0.00}";
        }
    }
}
