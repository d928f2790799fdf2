/*
 * Converts items between the V1 model in this namespace and the root RallaRen.ContentProcessing
 * model, and offers lookups over V1 property lists. TransformToV0 and TransformToV1 each build a
 * fresh target item, then walk the source properties and rebuild each one as a target Property<T>
 * picked by the exact runtime type of its value. The lookup helpers share one rule: the first
 * property whose name equals the requested one, ignoring case under ordinal comparison, wins, and
 * the value and string helpers are layered on that search. SetError changes the item it is given
 * and returns it so calls can chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaRen.ContentProcessing.V1
{
    /// <summary>
    /// Provides convenient methods for working with <see cref="Property"/>.
    /// </summary>
    public static class Extensions
    {
        #region V0Conversion
        /// <summary>
        /// Builds a root-namespace ProcessedItem from a V1 one, carrying over the error code, raw
        /// data, logs and those properties whose value type has a branch below;
        /// IsScheduledForDeletion is not carried over.
        /// </summary>
        public static RallaRen.ContentProcessing.ProcessedItem TransformToV0(this ProcessedItem item)
        {
            // The property list is created before the null check, so even a null input yields an
            // item whose ItemProperties can be added to without a null test.
            RallaRen.ContentProcessing.ProcessedItem v0Item = new RallaRen.ContentProcessing.ProcessedItem()
            {
                ItemProperties= new List<RallaRen.ContentProcessing.AbstractProperty>(),
            };


            // A null source returns the item with only ItemProperties set; error code, raw data
            // and logs keep whatever the target constructor gives them.
            if (item == null)
            {
                return v0Item;
            }

            // The error code is copied as is, with no range or validity check.
            v0Item.ErrorCode = item.ErrorCode;
            // A null RawData becomes a zero-length array, so a non-null source never produces null
            // raw data.
            v0Item.RawData = item.RawData ?? new byte[0];

            // Starting from an empty array means Logs is assigned an empty array, not null, when
            // the source has no logs.
            RallaRen.ContentProcessing.LogEntry[] logs = new RallaRen.ContentProcessing.LogEntry[0];

            if (item.Logs != null)
                foreach (LogEntry l in item.Logs)
                {
                    RallaRen.ContentProcessing.LogLevel parsedvalue;
                    // Levels are mapped by the text that ToString gives for the V1 level, parsed
                    // as a V0 LogLevel. When that text names no V0 member, TryParse returns false
                    // and leaves parsedvalue at the enum's default zero value, and that value is
                    // stored with no warning.
                    Enum.TryParse(l.Level.ToString(), out parsedvalue);

                    // Append yields a new sequence and ToArray copies it, so each entry rebuilds
                    // the array; entries keep their source order.
                    logs = logs.Append(new RallaRen.ContentProcessing.LogEntry()
                    {
                        Level = parsedvalue,
                        Message = l.Message
                    }).ToArray();
                }
            v0Item.Logs = logs;

            // A null ItemProperties leaves the target list empty rather than failing.
            if (item.ItemProperties != null)
                foreach (AbstractProperty p in item.ItemProperties)
                {
                    // Null entries and properties holding a null value are dropped, because no
                    // runtime type can be read from a null value to choose a branch.
                    if (p == null || p.ObjectValue == null)
                    {
                        continue;
                    }

                    // Branch choice compares exact runtime types with ==, so a value whose type
                    // derives from a listed one, such as a subclass of List<string>, matches
                    // nothing. Any value whose type has no branch, including List<bool> which
                    // AbstractProperty.KnownTypes does list, is left out of the result.
                    var type = p.ObjectValue.GetType();

                    if (type == typeof(string))
                    {
                        // Each branch creates a target Property<T> with the same name and the
                        // value cast back to T; the cast cannot fail because the branch was chosen
                        // from the value's own type.
                        v0Item.ItemProperties.Add
                        (
                            new RallaRen.ContentProcessing.Property<string>()
                            {
                                Name = p.Name,
                                Value = (string)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(int))
                    {
                        // An Int32 value of 5 lands in a Property<int> with Value 5; the boxed
                        // value is unboxed, not converted, so an int never turns into a long here.
                        v0Item.ItemProperties.Add
                        (
                            new RallaRen.ContentProcessing.Property<int>()
                            {
                                Name = p.Name,
                                Value = (int)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(Int64))
                    {
                        v0Item.ItemProperties.Add
                        (
                            new RallaRen.ContentProcessing.Property<long>()
                            {
                                Name = p.Name,
                                Value = (Int64)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(DateTime))
                    {
                        v0Item.ItemProperties.Add
                        (
                            new RallaRen.ContentProcessing.Property<DateTime>()
                            {
                                Name = p.Name,
                                Value = (DateTime)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(bool))
                    {
                        v0Item.ItemProperties.Add
                        (
                            new RallaRen.ContentProcessing.Property<bool>()
                            {
                                Name = p.Name,
                                Value = (bool)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(Guid))
                    {
                        v0Item.ItemProperties.Add
                        (
                            new RallaRen.ContentProcessing.Property<Guid>()
                            {
                                Name = p.Name,
                                Value = (Guid)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(double))
                    {
                        v0Item.ItemProperties.Add
                        (
                            new RallaRen.ContentProcessing.Property<double>()
                            {
                                Name = p.Name,
                                Value = (double)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(Decimal))
                    {
                        v0Item.ItemProperties.Add
                        (
                            new RallaRen.ContentProcessing.Property<decimal>()
                            {
                                Name = p.Name,
                                Value = (Decimal)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(byte[]))
                    {
                        // Arrays and lists are reference types, so the cast hands over the same
                        // instance: the V0 and V1 properties then share one byte array, and a
                        // change through either is seen by both.
                        v0Item.ItemProperties.Add
                        (
                            new RallaRen.ContentProcessing.Property<byte[]>()
                            {
                                Name = p.Name,
                                Value = (byte[])p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(List<string>))
                    {
                        v0Item.ItemProperties.Add
                        (
                            new RallaRen.ContentProcessing.Property<List<string>>()
                            {
                                Name = p.Name,
                                Value = (List<string>)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(List<Int32>))
                    {
                        v0Item.ItemProperties.Add
                        (
                            new RallaRen.ContentProcessing.Property<List<Int32>>()
                            {
                                Name = p.Name,
                                Value = (List<Int32>)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(List<Int64>))
                    {
                        v0Item.ItemProperties.Add
                        (
                            new RallaRen.ContentProcessing.Property<List<Int64>>()
                            {
                                Name = p.Name,
                                Value = (List<Int64>)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(List<DateTime>))
                    {
                        v0Item.ItemProperties.Add
                        (
                            new RallaRen.ContentProcessing.Property<List<DateTime>>()
                            {
                                Name = p.Name,
                                Value = (List<DateTime>)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(List<Guid>))
                    {
                        v0Item.ItemProperties.Add
                        (
                            new RallaRen.ContentProcessing.Property<List<Guid>>()
                            {
                                Name = p.Name,
                                Value = (List<Guid>)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(List<double>))
                    {
                        v0Item.ItemProperties.Add
                        (
                            new RallaRen.ContentProcessing.Property<List<double>>()
                            {
                                Name = p.Name,
                                Value = (List<double>)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(List<decimal>))
                    {
                        v0Item.ItemProperties.Add
                        (
                            new RallaRen.ContentProcessing.Property<List<decimal>>()
                            {
                                Name = p.Name,
                                Value = (List<decimal>)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(List<byte[]>))
                    {
                        // List<byte[]> is the last branch checked; the order of the branches does
                        // not change the outcome since exact type tests exclude one another.
                        v0Item.ItemProperties.Add
                        (
                            new RallaRen.ContentProcessing.Property<List<byte[]>>()
                            {
                                Name = p.Name,
                                Value = (List<byte[]>)p.ObjectValue
                            }
                        );
                    }
                }

            return v0Item;
        }
        #endregion
        #region Item
        /// <summary>
        /// Builds a V1 Item from a root-namespace Item, the reverse direction of TransformToV0.
        /// Only RawData and the properties are carried over, with the same null, skip and
        /// exact-type rules.
        /// </summary>
        public static Item TransformToV1(this RallaRen.ContentProcessing.Item item)
        {
            Item newitem = new Item()
            {


                ItemProperties= new List<AbstractProperty>(),
            };

            // A null source gives an Item with an empty property list and RawData left unset.
            if (item == null)
            {
                return newitem;
            }


            // As in TransformToV0, null raw data becomes a zero-length array.
            newitem.RawData = item.RawData ?? new byte[0];


            // A null property list leaves the new item's list empty.
            if (item.ItemProperties != null)
                foreach (RallaRen.ContentProcessing.AbstractProperty p in item.ItemProperties)
                {
                    // Entries that are null or hold a null value are dropped.
                    if (p == null || p.ObjectValue == null)
                    {
                        continue;
                    }

                    // Same exact-type dispatch as TransformToV0; a value of an unlisted type,
                    // List<bool> among them, is left out.
                    var type = p.ObjectValue.GetType();

                    if (type == typeof(string))
                    {
                        newitem.ItemProperties.Add
                        (
                            new Property<string>()
                            {
                                Name = p.Name,
                                Value = (string)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(int))
                    {
                        newitem.ItemProperties.Add
                        (
                            new Property<int>()
                            {
                                Name = p.Name,
                                Value = (int)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(Int64))
                    {
                        // Int64 and long name the same type, so this branch is the long case from
                        // KnownTypes.
                        newitem.ItemProperties.Add
                        (
                            new Property<Int64>()
                            {
                                Name = p.Name,
                                Value = (Int64)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(DateTime))
                    {
                        newitem.ItemProperties.Add
                        (
                            new Property<DateTime>()
                            {
                                Name = p.Name,
                                Value = (DateTime)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(bool))
                    {
                        newitem.ItemProperties.Add
                        (
                            new Property<bool>()
                            {
                                Name = p.Name,
                                Value = (bool)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(Guid))
                    {
                        newitem.ItemProperties.Add
                        (
                            new Property<Guid>()
                            {
                                Name = p.Name,
                                Value = (Guid)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(double))
                    {
                        newitem.ItemProperties.Add
                        (
                            new Property<double>()
                            {
                                Name = p.Name,
                                Value = (double)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(Decimal))
                    {
                        newitem.ItemProperties.Add
                        (
                            new Property<decimal>()
                            {
                                Name = p.Name,
                                Value = (Decimal)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(byte[]))
                    {
                        newitem.ItemProperties.Add
                        (
                            new Property<byte[]>()
                            {
                                Name = p.Name,
                                Value = (byte[])p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(List<string>))
                    {
                        newitem.ItemProperties.Add
                        (
                            new Property<List<string>>()
                            {
                                Name = p.Name,
                                Value = (List<string>)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(List<Int32>))
                    {
                        // List values are shared, not copied: adding to this list later changes
                        // the source Item's property too.
                        newitem.ItemProperties.Add
                        (
                            new Property<List<Int32>>()
                            {
                                Name = p.Name,
                                Value = (List<Int32>)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(List<Int64>))
                    {
                        newitem.ItemProperties.Add
                        (
                            new Property<List<Int64>>()
                            {
                                Name = p.Name,
                                Value = (List<Int64>)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(List<DateTime>))
                    {
                        newitem.ItemProperties.Add
                        (
                            new Property<List<DateTime>>()
                            {
                                Name = p.Name,
                                Value = (List<DateTime>)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(List<Guid>))
                    {
                        newitem.ItemProperties.Add
                        (
                            new Property<List<Guid>>()
                            {
                                Name = p.Name,
                                Value = (List<Guid>)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(List<double>))
                    {
                        newitem.ItemProperties.Add
                        (
                            new Property<List<double>>()
                            {
                                Name = p.Name,
                                Value = (List<double>)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(List<decimal>))
                    {
                        newitem.ItemProperties.Add
                        (
                            new Property<List<decimal>>()
                            {
                                Name = p.Name,
                                Value = (List<decimal>)p.ObjectValue
                            }
                        );
                    }

                    else if (type == typeof(List<byte[]>))
                    {
                        newitem.ItemProperties.Add
                        (
                            new Property<List<byte[]>>()
                            {
                                Name = p.Name,
                                Value = (List<byte[]>)p.ObjectValue
                            }
                        );
                    }
                }

            // The returned Item is always new, even when every source property was skipped.
            return newitem;
        }

        #endregion

        /// <summary>
        /// Tries to find and return the <see cref="AbstractProperty"/> with the given name. Returns Null if not found.
        /// </summary>
        public static AbstractProperty FindPropAbstract(this List<AbstractProperty> input, string propname)
        {
            // Case-insensitive ordinal match, first one wins: with properties named "message" then
            // "Message", a search for "MESSAGE" returns the first. A null input list throws
            // ArgumentNullException from FirstOrDefault, and a null entry reached before a match
            // throws NullReferenceException when its Name is read.
            return input.FirstOrDefault(p => string.Equals(p.Name, propname, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns whether or not the property exists on the provided list.
        /// </summary>
        public static bool ProperyExists(this List<AbstractProperty> input, string propname)
        {
            // Uses the same predicate as FindPropAbstract, so it is true exactly when
            // FindPropAbstract would return non-null; a property present but holding a null value
            // still counts as existing.
            if (input.FirstOrDefault(p => string.Equals(p.Name, propname, StringComparison.OrdinalIgnoreCase)) == null)
                return false;
            return true;
        }

        /// <summary>
        /// Tries to find and return the <see cref="AbstractProperty"/> with the given name and returns the value. Returns Null if not found.
        /// </summary>
        public static object FindPropValAbstract(this List<AbstractProperty> input, string propname)
        {
            // Returns null both when no property matches and when the match holds null, so callers
            // cannot tell the two apart; ProperyExists can.
            return input.FindPropAbstract(propname)?.ObjectValue;
        }

        /// <summary>
        /// Returns the property with the name (propertyName) and casts to string; returns string.Empty if no properties match (propertyName) argument.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public static string RetrieveAbstractPropertyStringValue(this List<AbstractProperty> input, string propertyName)
        {
            var properyValue = input.FindPropValAbstract(propertyName);
            if (properyValue != null)
            {
                // ToString gives the value's default text: an int 42 gives "42", while a byte[]
                // gives its type name rather than its contents.
                return properyValue.ToString();
            }
            // A missing property and a null value both give an empty string, never null.
            return string.Empty;
        }


        /// <summary>
        /// Tries to find and return the <see cref="Property"/> with the given name. Returns Null if not found.
        /// </summary>
        public static Property<T> FindProp<T>(this List<AbstractProperty> input, string propname) where T : class
        {
            // Only the first name match is tested against Property<T>: if it holds a different
            // type, the as-cast gives null even when a later property of the same name is a
            // Property<T>. The class constraint means value types such as int cannot be fetched
            // here; FindPropValAbstract with a cast covers them.
            return input.FirstOrDefault(p => string.Equals(p.Name, propname, StringComparison.OrdinalIgnoreCase)) as Property<T>;
        }

        /// <summary>
        /// Tries to find and return the <see cref="Property"/> with the given name and returns the value. Returns Null if not found.
        /// </summary>
        public static T FindPropVal<T>(this List<AbstractProperty> input, string propname) where T : class
        {
            // Null when no property matches, when the match is not a Property<T>, or when its
            // Value is null.
            var prop = input.FindProp<T>(propname);
            return prop?.Value;
        }

        /// <summary>
        /// Sets the error code for this ProcessedItem.
        /// </summary>
        public static ProcessedItem SetError(this ProcessedItem input, int error)
        {
            // Changes the given item in place and returns that same instance, so SetError can be
            // chained; a null input throws NullReferenceException.
            input.ErrorCode = error;
            return input;
        }
    }
}
