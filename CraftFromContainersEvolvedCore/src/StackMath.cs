using System.Collections.Generic;

namespace CraftFromContainersEvolved.Core
{
    /// <summary>
    /// Pure stack arithmetic. "Usable" stack counting: with leaveOne, the last item
    /// is not counted as usable because one item must stay in the stack.
    /// </summary>
    public static class StackMath
    {
        public static int UsableStackCount(int stackSize, bool leaveOne)
        {
            // Zero or negative stacks contribute nothing, so leaveOne never yields a negative
            // count.
            if (stackSize <= 0) return 0;
            // Example: a stack of 5 gives 4 with leaveOne, 5 without; a stack of 1 gives 0 with
            // leaveOne.
            return leaveOne ? stackSize - 1 : stackSize;
        }

        public static int CountUsable(IReadOnlyList<int> stackSizes, bool leaveOne)
        {
            // A null list counts as empty.
            if (stackSizes == null) return 0;
            int total = 0;
            for (int i = 0; i < stackSizes.Count; i++)
                total += UsableStackCount(stackSizes[i], leaveOne);
            return total;
        }
    }
}
