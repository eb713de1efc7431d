/*
 * Checks NER post-processing of word and tag lists, the tokenizer's handling of a character
 * outside its vocabulary, and multinomial naive Bayes over bag-of-words counts.
 */
using Cyriren.AI.OCR.Correspondence;
using Cyriren.AI.OCR.Correspondence.Detector;

namespace Cyriren.AI.OCR.Tests;

public class CorrespondenceRulesTests
{
    [Fact]
    public void NerProcessorGroupsEntitiesAndFindsTheNearestOnes()
    {
        var words = new List<string> { "ООО", "Ромашка", "тел.", "+74951234567", "Директору", "Иванову", "И.И.", "Исполнитель", "Петров", "+74950000000" };
        // B- opens an entity and I- extends it, so "ООО Ромашка" is expected joined by a space;
        // the first phone is expected to go to the organization, and the one after B-EXR to the
        // executor.
        var tags = new List<string> { "B-ORG", "I-ORG", "O", "B-PHN", "B-JT", "B-ADR", "I-ADR", "O", "B-EXR", "B-PHN" };

        var result = new NerProcessor().PostprocessResults(words, tags);

        Assert.Equal("ООО Ромашка", result.SenderOrganization);
        Assert.Equal("+74951234567", result.OrgPhone);
        Assert.Equal("Не найдено", result.Inn);
        var addressee = Assert.Single(result.Addressee);
        Assert.Equal("Иванову И.И.", addressee.Name);
        Assert.Equal("Директору", addressee.JobTitle);
        Assert.Equal("Петров", result.Executor.Name);
        Assert.Equal("+74950000000", result.Executor.Phone);
    }

    [Fact]
    public void SenderOrganizationGetsTheNearestDateNotTheNextOrganization()
    {
        var words = new List<string> { "ООО", "Ромашка", "Исх.", "№", "125", "от", "15.03.2024", "Директору", "ООО", "Лютик" };
        // The test expects the date to attach in brackets to the first organization, not to the
        // later "ООО Лютик".
        var tags = new List<string> { "B-ORG", "I-ORG", "O", "B-MN", "I-MN", "O", "B-DS", "B-JT", "B-ORG", "I-ORG" };

        Assert.Equal("ООО Ромашка [15.03.2024]", new NerProcessor().PostprocessResults(words, tags).SenderOrganization);
    }

    [Fact]
    public void CharacterOutsideTheVocabularyIsTheUnknownTokenAndIsAttended()
    {
        var tokenizer = new Tokenizer(typeof(Tokenizer).GetResourceStream("Resources/sentencepiece.bpe.model")!);

        var result = tokenizer.Tokenize(["☃"]);

        // The snowman is expected to map to id 3 and, like every token, to keep attention mask 1.
        Assert.Contains(3, result.InputIds);
        Assert.All(result.AttentionMask, m => Assert.Equal(1, m));
    }

    [Fact]
    public void NaiveBayesPredictsTheClassWhoseWordsTheTextHas()
    {
        var bow = new BagOfWords(3, ["письмо", "уважаемый", "цена"], ["и"]);
        var x = bow.EncodeCorpus(["Уважаемый коллега, письмо и ответ", "письмо уважаемый", "цена и цена", "цена товара"]);
        var nb = new MultinomialNaiveBayes();
        nb.Fit(x, ["1", "1", "0", "0"]);

        // Upper-case "УВАЖАЕМЫЙ" is expected to match the vocabulary word "уважаемый".
        Assert.Equal(["1", "0"], nb.Predict(bow.EncodeCorpus(["УВАЖАЕМЫЙ адресат", "новая цена"])));
    }

    [Fact]
    public void NaiveBayesCountsHowOftenEachWordOccurs()
    {
        var nb = new MultinomialNaiveBayes();
        // Both words occur in every row, so only counts split the classes: 3:1 for class 1, 1:3
        // for class 0, and [1, 5] falls to class 0.
        nb.Fit([[3, 1], [3, 1], [1, 3]], ["1", "1", "0"]);

        Assert.Equal(["0"], nb.Predict([[1, 5]]));
    }
}
