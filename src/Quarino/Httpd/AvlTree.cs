/*
 * Keeps a set of distinct long keys in an AVL tree guarded by one ReaderWriterLockSlim: Contains
 * and Count take the read lock, and Insert and Remove take the write lock. Each node's Balance is
 * the height of its left subtree minus that of its right. Insert and Remove record the path from
 * the root in the shared _treestack, with _stackptr at the current node, then walk back up
 * adjusting balances. When a node reaches plus or minus 2, RebalanceTree rotates the node at
 * _stackptr and relinks the new subtree root into the parent one entry below it, or into _root.
 */
using System;
using System.Threading;

namespace Quarino.Httpd
{
    public class AvlTree
    {
        private Node _root;
        /// <summary>
        /// Index into _treestack; meaningful only during a single write operation.
        /// </summary>
        private int _stackptr;
        /// <summary>
        /// Number of keys; changed only under the write lock.
        /// </summary>
        private int _count;
        /// <summary>
        /// The path stack is shared by every writer and is safe only under the write lock. An AVL
        /// tree is at most about 1.44 log2(n) high, so 96 entries hold the path of any tree that
        /// fits in memory.
        /// </summary>
        private readonly Node[] _treestack = new Node[96];
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        public AvlTree() { }

        /// <summary>
        ///  If return true, succeed in adding node.
        ///  else the value was already in the tree.
        /// </summary>
        public bool Insert(long value)
        {
            _lock.EnterWriteLock();
            try
            {
                // For an empty tree the new key becomes the root with balance 0, and there is no
                // path to fix.
                if (_root == null)
                {
                    var first = new Node();
                    first.Key = value;
                    _root = first;
                    _count++;
                    return true;
                }
                _stackptr = 0;
                Node t = _root;
                for (; ; )
                {
                    // Duplicates are not stored: the tree is left unchanged and false is returned.
                    if (value == t.Key)
                    {
                        return false;
                    }

                    // Push t, orient new t to child;
                    _treestack[_stackptr++] = t;
                    if (value > t.Key)
                    {
                        if (t.Right == null)
                        {
                            var leaf = new Node();
                            leaf.Key = value;
                            t.Right = leaf;
                            // The new leaf is stored at _stackptr without advancing it, so the
                            // loop below starts with the leaf's parent at _stackptr - 1.
                            _treestack[_stackptr] = t.Right;
                            break;
                        }
                        t = t.Right;
                    }
                    else
                    {
                        if (t.Left == null)
                        {
                            var leaf = new Node();
                            leaf.Key = value;
                            t.Left = leaf;
                            _treestack[_stackptr] = t.Left;
                            break;
                        }
                        t = t.Left;
                    }
                }
                _count++;

                // Go back to the parents and update their balance factors
                while (_stackptr > 0)
                {
                    // A key below the parent went into its left subtree and raises Balance by 1;
                    // otherwise it went right and lowers Balance by 1. Example: inserting 1 then 2
                    // leaves root 1 at -1. Inserting 3 then gives 2 a balance of -1 and 1 a
                    // balance of -2, so RebalanceTree(-2) rotates left and 2 becomes the root with
                    // both children at 0.
                    int delta = value < _treestack[_stackptr - 1].Key ? 1 : -1;
                    _stackptr--;
                    _treestack[_stackptr].Balance += delta;
                    int bal = _treestack[_stackptr].Balance;
                    // Balance 0 means the shorter side caught up, so this subtree's height did not
                    // change and the ancestors stay as they are.
                    if (bal == 0)
                    {
                        break;
                    }
                    if (bal == 2 || bal == -2)
                    {
                        // After an insert, one rotation restores the subtree's old height, so the
                        // walk stops.
                        RebalanceTree(bal);
                        break;
                    }
                }
                return true;
            }
            finally
            {
                // Clearing drops the node references, so removed nodes are not kept alive by the
                // stack and the next writer starts from an empty stack.
                Array.Clear(_treestack, 0, _treestack.Length);
                _lock.ExitWriteLock();
            }
        }

        public bool Contains(long value)
        {
            _lock.EnterReadLock();
            try
            {
                // Read-only search; several readers can run at once, but not alongside a writer.
                Node p = _root;
                while (p != null)
                {
                    if (value == p.Key)
                    {
                        return true;
                    }
                    if (value > p.Key)
                    {
                        p = p.Right;
                    }
                    else
                    {
                        p = p.Left;
                    }
                }
                return false;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public bool Remove(long value)
        {
            _lock.EnterWriteLock();
            try
            {
                // Starts at -1 so the first push lands at index 0; when the key is found, its node
                // is on top of the stack with its ancestors below it.
                _stackptr = -1;
                Node p = _root;
                while (p != null)
                {
                    _treestack[++_stackptr] = p;
                    if (value == p.Key)
                    {
                        DeleteNode(p);
                        _count--;
                        return true;
                    }
                    if (value < p.Key)
                    {
                        p = p.Left;
                    }
                    else
                    {
                        p = p.Right;
                    }
                }
                return false;
            }
            finally
            {
                Array.Clear(_treestack, 0, _treestack.Length);
                _lock.ExitWriteLock();
            }
        }

        public int Count
        {
            get
            {
                _lock.EnterReadLock();
                try
                {
                    return _count;
                }
                finally
                {
                    _lock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Delete the node on top of the stack and rebalance the path to the root.
        /// </summary>
        private void DeleteNode(Node current)
        {
            Node q;
            // With two children the node keeps its place and takes the key of its in-order
            // predecessor, which is unlinked instead. The predecessor has no right child, so only
            // its left child needs relinking.
            if (current.Left != null && current.Right != null)
            {
                // take the greatest node of the left subtree
                q = current.Left;
                _treestack[++_stackptr] = q;
                while (q.Right != null)
                {
                    q = q.Right;
                    _treestack[++_stackptr] = q;
                }
                current.Key = q.Key;
                // If the predecessor is the node's direct left child, its parent is the node
                // itself and the replacement goes on the left; otherwise it replaces the right
                // child of the previous node on the path.
                if (_treestack[_stackptr - 1] == current)
                {
                    _treestack[_stackptr - 1].Left = q.Left;
                }
                else
                {
                    _treestack[_stackptr - 1].Right = q.Left;
                }
            }
            else
            {
                // node has one child or none, link the parent to it
                q = current.Left;
                if (q == null)
                {
                    q = current.Right;
                }
                // A _stackptr of 0 means the removed node was the root.
                if (_stackptr > 0)
                {
                    if (_treestack[_stackptr - 1].Left == current)
                    {
                        _treestack[_stackptr - 1].Left = q;
                    }
                    else
                    {
                        _treestack[_stackptr - 1].Right = q;
                    }
                }
                else
                {
                    _root = q;
                }
            }

            // In the two-child case this is the predecessor's key, now stored in current. The <=
            // test below puts it on current's left side, where the predecessor was, and gives +1
            // for the ancestors between them, whose keys are all smaller.
            long key = current.Key;
            while (_stackptr > 0)
            {
                // Losing height on the left lowers Balance by 1; losing it on the right raises
                // Balance by 1.
                int delta = key <= _treestack[_stackptr - 1].Key ? -1 : 1;
                _stackptr--;
                _treestack[_stackptr].Balance += delta;
                int bal = _treestack[_stackptr].Balance;
                // Unlike in insert, a balance of 0 after a delete means this subtree got one
                // shorter, so the walk continues to the parent.
                if (bal == 1 || bal == -1)
                {
                    // height of this subtree is unchanged
                    return;
                }
                // At plus or minus 2 a rotation runs; if it leaves the height unchanged the walk
                // stops, otherwise it goes on with the parent.
                if (bal != 0 && !RebalanceTree(bal))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Rebalance the node on top of the stack. BalFactor is 2 or -2.
        /// Returns false when the height of the subtree did not change.
        /// </summary>
        private bool RebalanceTree(int balFactor)
        {
            // Set to false only when the heavy child was balanced, a case that arises only during
            // delete; a single rotation then keeps the subtree's height.
            bool heightChanged = true;
            Node p = _treestack[_stackptr];
            Node result = null;
            if (balFactor == 2)
            {
                int bal = p.Left.Balance;
                // A left child leaning right needs a double rotation; a left child leaning left or
                // balanced needs one right rotation.
                if (bal == -1)
                {
                    result = RotateLeftRight(p);
                }
                else if (bal == 1)
                {
                    result = RotateRight(p);
                }
                else
                {
                    result = RotateRight(p);
                    heightChanged = false;
                }
            }

            if (balFactor == -2)
            {
                int bal = p.Right.Balance;
                if (bal == 1)
                {
                    result = RotateRightLeft(p);
                }
                else if (bal == -1)
                {
                    result = RotateLeft(p);
                }
                else
                {
                    result = RotateLeft(p);
                    heightChanged = false;
                }
            }

            if (_stackptr > 0)
            {
                // Keys are distinct, so comparing p with the parent's key tells which child
                // pointer held p.
                if (p.Key < _treestack[_stackptr - 1].Key)
                {
                    _treestack[_stackptr - 1].Left = result;
                }
                else
                {
                    _treestack[_stackptr - 1].Right = result;
                }
            }
            else
            {
                _root = result;
            }
            return heightChanged;
        }

        /// <summary>
        /// Example: a with balance 2 and left child b at 1 gives b as the new root with both
        /// balances 0. With b at 0, a ends at 1 and b at -1, the case that leaves the height
        /// unchanged.
        /// </summary>
        private Node RotateRight(Node a)
        {
            Node b = a.Left;
            a.Left = b.Right;
            b.Right = a;
            if (b.Balance == 1)
            {
                a.Balance = 0;
                b.Balance = 0;
            }
            else
            {
                a.Balance = 1;
                b.Balance = -1;
            }
            return b;
        }

        /// <summary>
        /// c, the left child's right child, becomes the root with b and a as its children, and c's
        /// old balance decides which of them receives the shorter of c's subtrees. Example: with c
        /// at 1, its taller left subtree goes to b, so b becomes 0 and a, holding c's right
        /// subtree, becomes -1.
        /// </summary>
        private Node RotateLeftRight(Node a)
        {
            Node b = a.Left;
            Node c = b.Right;
            a.Left = c.Right;
            b.Right = c.Left;
            c.Left = b;
            c.Right = a;
            switch (c.Balance)
            {
                case 0:
                    a.Balance = 0;
                    b.Balance = 0;
                    break;
                case 1:
                    a.Balance = -1;
                    b.Balance = 0;
                    break;
                case -1:
                    a.Balance = 0;
                    b.Balance = 1;
                    break;
            }
            c.Balance = 0;
            return c;
        }

        /// <summary>
        /// Mirror of RotateRight, for a right-heavy node.
        /// </summary>
        private Node RotateLeft(Node a)
        {
            Node b = a.Right;
            a.Right = b.Left;
            b.Left = a;
            if (b.Balance == -1)
            {
                a.Balance = 0;
                b.Balance = 0;
            }
            else
            {
                a.Balance = -1;
                b.Balance = 1;
            }
            return b;
        }

        /// <summary>
        /// Mirror of RotateLeftRight; c, the right child's left child, becomes the subtree root.
        /// </summary>
        private Node RotateRightLeft(Node a)
        {
            Node b = a.Right;
            Node c = b.Left;
            a.Right = c.Left;
            b.Left = c.Right;
            c.Left = a;
            c.Right = b;
            switch (c.Balance)
            {
                case 0:
                    a.Balance = 0;
                    b.Balance = 0;
                    break;
                case 1:
                    a.Balance = 0;
                    b.Balance = -1;
                    break;
                case -1:
                    a.Balance = 1;
                    b.Balance = 0;
                    break;
            }
            c.Balance = 0;
            return c;
        }

        /// <summary>
        /// Outside an Insert or Remove, Balance stays between -1 and 1.
        /// </summary>
        private sealed class Node
        {
            public long Key;
            public Node Right;
            public Node Left;
            public int Balance;
        }
    }
}
