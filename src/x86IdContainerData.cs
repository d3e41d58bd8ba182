/*
 * Holds per-container x86 code-generation data. Containers inside a function get their own
 * allocator, and function containers add the parameter and stack bookkeeping that allocation and
 * stack addressing read.
 */
namespace Compilers
{
    public class x86IdContainerData
    {
        public IdContainer Container;
        public x86DataAllocator Allocator;

        public x86IdContainerData(IdContainer Container)
        {
            this.Container = Container;
            if(Container.FuncScope != null)
                Allocator = new x86DataAllocator(Container);
        }

        public void Reset()
        {
            // Only containers with a function scope have an Allocator to reset.
            Allocator.Reset();
        }
    }

    public class x86FuncContainerData : x86IdContainerData
    {
        public x86RegList UsedByParams;
        public int PushedBytes;
        public int FuncCallPushed;
        public int StackAlloc;
        public int ParamsLength;

        public x86FuncContainerData(IdContainer Container) : base(Container)
        {
        }
    }
}
