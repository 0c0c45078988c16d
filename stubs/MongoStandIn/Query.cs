// Stands in for a MongoDB server (mongod): query filters, value order, sort, projection and update operators,
// with values compared the MongoDB way (numbers across int32/int64/double/decimal, then type order).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace MongoStandIn
{
    public static class Query
    {
        public static bool Matches(BsonDocument doc, BsonDocument filter)
        {
            foreach (BsonElement element in filter)
            {
                switch (element.Name)
                {
                    case "$and":
                        if (!element.Value.AsBsonArray.All(f => Matches(doc, f.AsBsonDocument)))
                        {
                            return false;
                        }
                        break;
                    case "$or":
                        if (!element.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument)))
                        {
                            return false;
                        }
                        break;
                    case "$nor":
                        if (element.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument)))
                        {
                            return false;
                        }
                        break;
                    default:
                        // Only $and, $or and $nor are accepted as top-level operators here. Others
                        // that MongoDB takes, such as $expr, $text, $where and $comment, are
                        // rejected with BadValue.
                        if (element.Name.StartsWith("$"))
                        {
                            throw new CommandException(2, "BadValue", "unknown top level operator: " + element.Name);
                        }
                        if (!MatchesField(Values(doc, element.Name), element.Value))
                        {
                            return false;
                        }
                        break;
                }
            }
            return true;
        }

        // The values found at a dotted path; arrays on the way are crossed element by element.
        public static List<BsonValue> Values(BsonValue value, string path)
        {
            var result = new List<BsonValue>();
            Collect(value, path.Split('.'), 0, result);
            return result;
        }

        private static void Collect(BsonValue value, string[] parts, int index, List<BsonValue> result)
        {
            if (index == parts.Length)
            {
                result.Add(value);
                return;
            }
            if (value.IsBsonDocument)
            {
                BsonValue child;
                if (value.AsBsonDocument.TryGetValue(parts[index], out child))
                {
                    Collect(child, parts, index + 1, result);
                }
            }
            else if (value.IsBsonArray)
            {
                BsonArray array = value.AsBsonArray;
                int position;
                if (int.TryParse(parts[index], out position) && position >= 0 && position < array.Count)
                {
                    Collect(array[position], parts, index + 1, result);
                }
                foreach (BsonValue item in array)
                {
                    if (item.IsBsonDocument)
                    {
                        Collect(item, parts, index, result);
                    }
                }
            }
        }

        private static bool IsOperatorDocument(BsonValue condition)
        {
            return condition.IsBsonDocument && condition.AsBsonDocument.ElementCount > 0 && condition.AsBsonDocument.GetElement(0).Name.StartsWith("$");
        }

        private static bool MatchesField(List<BsonValue> values, BsonValue condition)
        {
            if (!IsOperatorDocument(condition))
            {
                return EqualsAny(values, condition);
            }
            foreach (BsonElement op in condition.AsBsonDocument)
            {
                if (!MatchesOperator(values, op.Name, op.Value))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool MatchesOperator(List<BsonValue> values, string name, BsonValue operand)
        {
            switch (name)
            {
                case "$eq":
                    return EqualsAny(values, operand);
                case "$ne":
                    return !EqualsAny(values, operand);
                case "$in":
                    return operand.AsBsonArray.Any(v => EqualsAny(values, v));
                case "$nin":
                    return !operand.AsBsonArray.Any(v => EqualsAny(values, v));
                case "$gt":
                    return CompareAny(values, operand, c => c > 0);
                case "$gte":
                    return CompareAny(values, operand, c => c >= 0);
                case "$lt":
                    return CompareAny(values, operand, c => c < 0);
                case "$lte":
                    return CompareAny(values, operand, c => c <= 0);
                case "$exists":
                    return (values.Count > 0) == operand.ToBoolean();
                case "$not":
                    return !MatchesField(values, operand);
                case "$elemMatch":
                    return values.Where(v => v.IsBsonArray).SelectMany(v => v.AsBsonArray).Any(e => IsOperatorDocument(operand)
                        ? MatchesField(new List<BsonValue> { e }, operand)
                        : e.IsBsonDocument && Matches(e.AsBsonDocument, operand.AsBsonDocument));
                // Only the operators listed above are known. Operators that MongoDB supports, such
                // as $regex, $all, $size, $type and $mod, end here with BadValue.
                default:
                    throw new CommandException(2, "BadValue", "unknown operator: " + name);
            }
        }

        // Equality as a query sees it: a value, or an element of an array value, equals the operand; null also
        // matches a missing field.
        private static bool EqualsAny(List<BsonValue> values, BsonValue operand)
        {
            if (operand.IsBsonNull && values.Count == 0)
            {
                return true;
            }
            foreach (BsonValue value in values)
            {
                if (EqualsOne(value, operand))
                {
                    return true;
                }
                if (value.IsBsonArray && value.AsBsonArray.Any(e => EqualsOne(e, operand)))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool EqualsOne(BsonValue value, BsonValue operand)
        {
            if (operand.IsBsonRegularExpression && value.IsString)
            {
                return operand.AsBsonRegularExpression.ToRegex().IsMatch(value.AsString);
            }
            return Compare(value, operand) == 0;
        }

        // Range operators compare only values of the same kind (numbers with numbers, strings with strings, ...).
        private static bool CompareAny(List<BsonValue> values, BsonValue operand, Func<int, bool> test)
        {
            foreach (BsonValue value in values)
            {
                IEnumerable<BsonValue> candidates = value.IsBsonArray && !operand.IsBsonArray ? value.AsBsonArray : (IEnumerable<BsonValue>)new[] { value };
                if (candidates.Any(c => Rank(c) == Rank(operand) && test(Compare(c, operand))))
                {
                    return true;
                }
            }
            return false;
        }

        private static int Rank(BsonValue value)
        {
            switch (value.BsonType)
            {
                case BsonType.MinKey:
                    return 1;
                case BsonType.Null:
                case BsonType.Undefined:
                    return 2;
                case BsonType.Int32:
                case BsonType.Int64:
                case BsonType.Double:
                case BsonType.Decimal128:
                    return 3;
                case BsonType.String:
                case BsonType.Symbol:
                    return 4;
                case BsonType.Document:
                    return 5;
                case BsonType.Array:
                    return 6;
                case BsonType.Binary:
                    return 7;
                case BsonType.ObjectId:
                    return 8;
                case BsonType.Boolean:
                    return 9;
                case BsonType.DateTime:
                    return 10;
                case BsonType.Timestamp:
                    return 11;
                case BsonType.RegularExpression:
                    return 12;
                case BsonType.MaxKey:
                    return 14;
                default:
                    return 13;
            }
        }

        // The MongoDB order of values: first by kind, then within the kind.
        public static int Compare(BsonValue a, BsonValue b)
        {
            int rank = Rank(a).CompareTo(Rank(b));
            if (rank != 0)
            {
                return rank;
            }
            switch (Rank(a))
            {
                case 3:
                    if (a.BsonType == BsonType.Decimal128 || b.BsonType == BsonType.Decimal128)
                    {
                        return a.ToDecimal().CompareTo(b.ToDecimal());
                    }
                    if (a.BsonType != BsonType.Double && b.BsonType != BsonType.Double)
                    {
                        return a.ToInt64().CompareTo(b.ToInt64());
                    }
                    return a.ToDouble().CompareTo(b.ToDouble());
                case 4:
                    return string.CompareOrdinal(a.ToString(), b.ToString());
                case 5:
                    return CompareDocuments(a.AsBsonDocument, b.AsBsonDocument);
                case 6:
                    return CompareArrays(a.AsBsonArray, b.AsBsonArray);
                case 7:
                    BsonBinaryData x = a.AsBsonBinaryData;
                    BsonBinaryData y = b.AsBsonBinaryData;
                    int c = x.Bytes.Length.CompareTo(y.Bytes.Length);
                    if (c == 0)
                    {
                        c = ((int)x.SubType).CompareTo((int)y.SubType);
                    }
                    for (int i = 0; c == 0 && i < x.Bytes.Length; i++)
                    {
                        c = x.Bytes[i].CompareTo(y.Bytes[i]);
                    }
                    return c;
                case 8:
                    return a.AsObjectId.CompareTo(b.AsObjectId);
                case 9:
                    return a.AsBoolean.CompareTo(b.AsBoolean);
                case 10:
                    return a.AsBsonDateTime.MillisecondsSinceEpoch.CompareTo(b.AsBsonDateTime.MillisecondsSinceEpoch);
                case 11:
                    return a.AsBsonTimestamp.Value.CompareTo(b.AsBsonTimestamp.Value);
                case 12:
                    return string.CompareOrdinal(a.ToString(), b.ToString());
                case 13:
                    return string.CompareOrdinal(a.ToJson(), b.ToJson());
                default:
                    return 0;
            }
        }

        private static int CompareDocuments(BsonDocument a, BsonDocument b)
        {
            for (int i = 0; i < Math.Min(a.ElementCount, b.ElementCount); i++)
            {
                BsonElement x = a.GetElement(i);
                BsonElement y = b.GetElement(i);
                int c = Rank(x.Value).CompareTo(Rank(y.Value));
                if (c == 0)
                {
                    c = string.CompareOrdinal(x.Name, y.Name);
                }
                if (c == 0)
                {
                    c = Compare(x.Value, y.Value);
                }
                if (c != 0)
                {
                    return c;
                }
            }
            return a.ElementCount.CompareTo(b.ElementCount);
        }

        private static int CompareArrays(BsonArray a, BsonArray b)
        {
            for (int i = 0; i < Math.Min(a.Count, b.Count); i++)
            {
                int c = Compare(a[i], b[i]);
                if (c != 0)
                {
                    return c;
                }
            }
            return a.Count.CompareTo(b.Count);
        }

        public static List<BsonDocument> Sort(List<BsonDocument> docs, BsonDocument sort)
        {
            if (sort.ElementCount == 0)
            {
                return docs;
            }
            // Sort keys whose value is not a number, such as { $meta: "textScore" }, are dropped
            // without any error, whereas MongoDB would use or reject them.
            var keys = sort.Where(e => e.Value.IsNumeric).Select(e => new { Path = e.Name, Direction = e.Value.ToDouble() < 0 ? -1 : 1 }).ToList();
            var indexed = docs.Select((d, i) => new { Doc = d, Index = i, Keys = keys.Select(k => SortKey(d, k.Path, k.Direction)).ToArray() }).ToList();
            indexed.Sort((x, y) =>
            {
                for (int i = 0; i < keys.Count; i++)
                {
                    int c = Compare(x.Keys[i], y.Keys[i]) * keys[i].Direction;
                    if (c != 0)
                    {
                        return c;
                    }
                }
                // Ties keep their input order, so the result here is stable. MongoDB gives no such
                // promise for documents with equal sort keys.
                return x.Index.CompareTo(y.Index);
            });
            return indexed.Select(x => x.Doc).ToList();
        }

        // An array sorts by its smallest element going up, by its largest going down; a missing field as null.
        private static BsonValue SortKey(BsonDocument doc, string path, int direction)
        {
            List<BsonValue> values = Values(doc, path).SelectMany(v => v.IsBsonArray && v.AsBsonArray.Count > 0 ? v.AsBsonArray : (IEnumerable<BsonValue>)new[] { v }).ToList();
            if (values.Count == 0)
            {
                return BsonNull.Value;
            }
            values.Sort(Compare);
            return direction > 0 ? values[0] : values[values.Count - 1];
        }

        // Inclusion ({a:1, "b.c":1}) or exclusion ({a:0}) projection; always returns a copy.
        public static BsonDocument Project(BsonDocument doc, BsonDocument projection)
        {
            // MongoDB rejects a projection that mixes inclusion and exclusion of fields other than
            // _id. This stub instead switches to inclusion as soon as one field is included and
            // silently ignores the exclusions.
            bool inclusion = projection.Any(e => IsIncluded(e.Value) && (e.Name != "_id" || projection.ElementCount == 1));
            if (!inclusion)
            {
                var copy = (BsonDocument)doc.DeepClone();
                foreach (BsonElement element in projection)
                {
                    if (!IsIncluded(element.Value))
                    {
                        RemovePath(copy, element.Name);
                    }
                }
                return copy;
            }
            var result = new BsonDocument();
            if (!projection.Contains("_id") || IsIncluded(projection["_id"]))
            {
                BsonValue id;
                if (doc.TryGetValue("_id", out id))
                {
                    result["_id"] = id.DeepClone();
                }
            }
            foreach (BsonElement element in projection)
            {
                if (element.Name != "_id" && IsIncluded(element.Value))
                {
                    CopyPath(doc, result, element.Name.Split('.'), 0);
                }
            }
            return result;
        }

        /// <summary>
        /// Any value that is neither a number nor a boolean counts as inclusion. As a result,
        /// operator projections such as $slice or $elemMatch copy the whole field here instead of
        /// being applied.
        /// </summary>
        private static bool IsIncluded(BsonValue value)
        {
            return !value.IsNumeric && !value.IsBoolean || value.ToBoolean();
        }

        /// <summary>
        /// Copying stops at arrays. A dotted path through an array of documents copies nothing
        /// here, whereas MongoDB projects the field from each element.
        /// </summary>
        private static void CopyPath(BsonDocument source, BsonDocument target, string[] parts, int index)
        {
            BsonValue value;
            if (!source.TryGetValue(parts[index], out value))
            {
                return;
            }
            if (index == parts.Length - 1)
            {
                target[parts[index]] = value.DeepClone();
            }
            else if (value.IsBsonDocument)
            {
                BsonValue child;
                if (!target.TryGetValue(parts[index], out child) || !child.IsBsonDocument)
                {
                    child = new BsonDocument();
                    target[parts[index]] = child;
                }
                CopyPath(value.AsBsonDocument, child.AsBsonDocument, parts, index + 1);
            }
        }

        // Applies an update document (operators, or a whole replacement) to a copy of doc and returns the copy.
        public static BsonDocument Apply(BsonDocument doc, BsonDocument update, bool inserting)
        {
            bool operators = update.ElementCount > 0 && update.GetElement(0).Name.StartsWith("$");
            if (!operators)
            {
                if (update.Names.Any(n => n.StartsWith("$")))
                {
                    throw new CommandException(9, "FailedToParse", "an update mixes operators and fields");
                }
                var replacement = new BsonDocument();
                BsonValue id;
                if (doc.TryGetValue("_id", out id))
                {
                    replacement["_id"] = id;
                }
                foreach (BsonElement element in update)
                {
                    replacement[element.Name] = element.Value.DeepClone();
                }
                return replacement;
            }
            var result = (BsonDocument)doc.DeepClone();
            foreach (BsonElement op in update)
            {
                foreach (BsonElement field in op.Value.AsBsonDocument)
                {
                    switch (op.Name)
                    {
                        case "$set":
                            SetPath(result, field.Name, field.Value.DeepClone());
                            break;
                        case "$setOnInsert":
                            if (inserting)
                            {
                                SetPath(result, field.Name, field.Value.DeepClone());
                            }
                            break;
                        case "$unset":
                            RemovePath(result, field.Name);
                            break;
                        case "$inc":
                            BsonValue current = GetPath(result, field.Name);
                            if (current != null && !current.IsNumeric)
                            {
                                throw new CommandException(14, "TypeMismatch", "Cannot apply $inc to a value of non-numeric type");
                            }
                            // When the field is missing, the operand is stored as given even if it
                            // is not a number. MongoDB refuses a non-numeric $inc argument in
                            // every case.
                            SetPath(result, field.Name, current == null ? field.Value : Add(current, field.Value));
                            break;
                        default:
                            // Only $set, $setOnInsert, $unset and $inc are implemented. Other
                            // MongoDB modifiers, such as $push, $pull, $addToSet, $rename or $mul,
                            // fail here with FailedToParse.
                            throw new CommandException(9, "FailedToParse", "Unknown modifier: " + op.Name);
                    }
                }
            }
            return result;
        }

        private static BsonValue Add(BsonValue a, BsonValue b)
        {
            if (a.BsonType == BsonType.Decimal128 || b.BsonType == BsonType.Decimal128)
            {
                return new BsonDecimal128(a.ToDecimal() + b.ToDecimal());
            }
            if (a.BsonType == BsonType.Double || b.BsonType == BsonType.Double)
            {
                return a.ToDouble() + b.ToDouble();
            }
            long sum = a.ToInt64() + b.ToInt64();
            if (a.BsonType == BsonType.Int32 && b.BsonType == BsonType.Int32 && sum >= int.MinValue && sum <= int.MaxValue)
            {
                return (int)sum;
            }
            return sum;
        }

        private static BsonValue GetPath(BsonDocument doc, string path)
        {
            BsonValue value = doc;
            foreach (string part in path.Split('.'))
            {
                int position;
                if (value.IsBsonDocument && value.AsBsonDocument.Contains(part))
                {
                    value = value.AsBsonDocument[part];
                }
                else if (value.IsBsonArray && int.TryParse(part, out position) && position >= 0 && position < value.AsBsonArray.Count)
                {
                    value = value.AsBsonArray[position];
                }
                else
                {
                    return null;
                }
            }
            return value;
        }

        private static void SetPath(BsonDocument doc, string path, BsonValue newValue)
        {
            string[] parts = path.Split('.');
            BsonValue container = doc;
            for (int i = 0; i < parts.Length; i++)
            {
                bool last = i == parts.Length - 1;
                int position;
                if (container.IsBsonDocument)
                {
                    BsonDocument current = container.AsBsonDocument;
                    if (last)
                    {
                        current[parts[i]] = newValue;
                        return;
                    }
                    // A null along the path is replaced by an empty document here. MongoDB instead
                    // fails with PathNotViable when a path runs through a null.
                    if (!current.Contains(parts[i]) || current[parts[i]].IsBsonNull)
                    {
                        current[parts[i]] = new BsonDocument();
                    }
                    container = current[parts[i]];
                }
                else if (container.IsBsonArray && int.TryParse(parts[i], out position) && position >= 0)
                {
                    BsonArray array = container.AsBsonArray;
                    while (array.Count <= position)
                    {
                        array.Add(BsonNull.Value);
                    }
                    if (last)
                    {
                        array[position] = newValue;
                        return;
                    }
                    if (array[position].IsBsonNull)
                    {
                        array[position] = new BsonDocument();
                    }
                    container = array[position];
                }
                else
                {
                    throw new CommandException(28, "PathNotViable", "Cannot create field '" + parts[i] + "' in path '" + path + "'");
                }
            }
        }

        private static void RemovePath(BsonDocument doc, string path)
        {
            int dot = path.LastIndexOf('.');
            BsonValue parent = dot < 0 ? doc : GetPath(doc, path.Substring(0, dot));
            string name = path.Substring(dot + 1);
            int position;
            if (parent != null && parent.IsBsonDocument)
            {
                parent.AsBsonDocument.Remove(name);
            }
            else if (parent != null && parent.IsBsonArray && int.TryParse(name, out position) && position >= 0 && position < parent.AsBsonArray.Count)
            {
                parent.AsBsonArray[position] = BsonNull.Value;
            }
        }

        // The document an upsert starts from: the equality parts of its filter.
        public static BsonDocument UpsertSeed(BsonDocument filter)
        {
            var seed = new BsonDocument();
            AddEqualities(seed, filter);
            return seed;
        }

        private static void AddEqualities(BsonDocument seed, BsonDocument filter)
        {
            foreach (BsonElement element in filter)
            {
                if (element.Name == "$and")
                {
                    foreach (BsonValue part in element.Value.AsBsonArray)
                    {
                        AddEqualities(seed, part.AsBsonDocument);
                    }
                }
                else if (!element.Name.StartsWith("$"))
                {
                    if (!IsOperatorDocument(element.Value))
                    {
                        SetPath(seed, element.Name, element.Value.DeepClone());
                    }
                    else if (element.Value.AsBsonDocument.Contains("$eq"))
                    {
                        SetPath(seed, element.Name, element.Value["$eq"].DeepClone());
                    }
                }
            }
        }

        // $group with an _id expression and $sum accumulators (what counting needs).
        public static List<BsonDocument> Group(List<BsonDocument> docs, BsonDocument spec)
        {
            // Groups come out in the order their first document appeared, which MongoDB does not
            // guarantee. Only $sum is supported, so $avg, $min, $max, $push and $first fail here.
            var groups = new List<BsonDocument>();
            foreach (BsonDocument doc in docs)
            {
                BsonValue key = Evaluate(doc, spec["_id"]);
                BsonDocument group = groups.FirstOrDefault(g => Compare(g["_id"], key) == 0);
                if (group == null)
                {
                    group = new BsonDocument("_id", key);
                    foreach (BsonElement field in spec)
                    {
                        if (field.Name != "_id")
                        {
                            group[field.Name] = 0;
                        }
                    }
                    groups.Add(group);
                }
                foreach (BsonElement field in spec)
                {
                    if (field.Name == "_id")
                    {
                        continue;
                    }
                    BsonElement accumulator = field.Value.AsBsonDocument.GetElement(0);
                    if (accumulator.Name != "$sum")
                    {
                        throw new CommandException(15952, "Location15952", "unknown group operator '" + accumulator.Name + "'");
                    }
                    BsonValue value = Evaluate(doc, accumulator.Value);
                    if (value.IsNumeric)
                    {
                        group[field.Name] = Add(group[field.Name], value);
                    }
                }
            }
            return groups;
        }

        /// <summary>
        /// Only "$field" paths and documents made of them are evaluated. An operator expression
        /// such as { $toUpper: "$name" } is not computed. It comes back as a document with the same
        /// keys and its field paths filled in.
        /// </summary>
        private static BsonValue Evaluate(BsonDocument doc, BsonValue expression)
        {
            if (expression.IsString && expression.AsString.StartsWith("$"))
            {
                return GetPath(doc, expression.AsString.Substring(1)) ?? BsonNull.Value;
            }
            if (expression.IsBsonDocument)
            {
                var result = new BsonDocument();
                foreach (BsonElement element in expression.AsBsonDocument)
                {
                    result[element.Name] = Evaluate(doc, element.Value);
                }
                return result;
            }
            return expression;
        }
    }
}
